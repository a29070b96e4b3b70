public static class DateTimeHashUtility
{
    public static int ComputeTicksHash(System.DateTime dateTime)
    {
        long num = dateTime.Ticks;
        // Folds high 32 bits into low so both halves affect the result.
        int result = (int)(num ^ num >> 32);
        return result;
    }
}
