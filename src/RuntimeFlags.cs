using System;

public static class RuntimeFlags
{
    public static int GetTicksHashCode(DateTime time)
    {
        long ticks = time.Ticks;

        // XORs the low and high 32 bits, e.g. 0x100000002 gives 2^1 = 3.
        return ((int)ticks) ^ ((int)(ticks >> 32));
    }

    public static bool ActiveFlag;

    public static bool ReadyFlag;
}
