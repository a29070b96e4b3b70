/// <summary>
/// Hashes a DateTime by folding its 64-bit tick count into 32 bits.
/// </summary>
public static class TicksHasher
{
    public static bool PrimaryFlag;
    public static bool SecondaryFlag;

    public static int GetTicksHash(System.DateTime value)
    {
        var ticks = value.Ticks;
        // Low and high halves are XORed: ticks 0x100000002 yields 2 ^ 1 = 3.
        return (int)ticks ^ (int)(ticks >> 32);
    }
}
