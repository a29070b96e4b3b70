using System;

public static class DateTimeHasher
{
    public static bool IsInitialized = false;
    public static bool IsEnabled = false;

    public static int ComputeTickHash(DateTime date)
    {
        long ticks = date.Ticks;
        // Folds high and low 32 bits of Ticks together, so all tick bits affect the hash.
        return (int)ticks ^ (int)(ticks >> 0x20);
    }
}
