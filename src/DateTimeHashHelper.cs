/*
 * Reduces a DateTime to a 32-bit hash by XORing the low and high halves of its tick count.
 */
using System;

public static class DateTimeHashHelper
{
    public static bool IsInitialized;

    public static bool IsEnabled;

    static DateTimeHashHelper()
    {
    }

    public static int ComputeTicksHash(DateTime value)
    {
        long ticks = value.Ticks;
        // For example, ticks 0x1_00000002 gives low half 2, high half 1, hash 3.
        return (int)ticks ^ (int)(ticks >> 32);
    }
}
