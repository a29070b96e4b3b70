/*
 * Hashes a DateTime by XORing the low and high 32 bits of its ticks.
 */
using System;

public static class DateTimeHashing
{
    public static bool IsEnabled;
    public static bool IsReady;
    public static int ComputeHash(DateTime value)
    {
        long ticks = value.Ticks;
        return (int)ticks ^ (int)(ticks >> 32);
    }
}
