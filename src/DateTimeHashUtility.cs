/// <summary>
/// Folds a DateTime's 64-bit tick count into a 32-bit hash.
/// </summary>
public static class DateTimeHashUtility
{
    public static int ComputeTicksHash(System.DateTime dateTime)
    {
        long ticks = dateTime.Ticks;
        // Shift binds before XOR, so high bits fold into the kept low 32.
        return (int)(ticks ^ ticks >> 32);
    }
}
