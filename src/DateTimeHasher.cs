/*
 * Folds a DateTime's 64-bit tick count into a 32-bit hash.
 */
using System;

public static partial class DateTimeHasher
{
	public static bool FirstFlag = false;
	public static bool SecondFlag = false;
	public static int ComputeTickHash(DateTime value)
	{
		var ticks = value.Ticks;
		// Low 32 bits XOR high 32 bits, so ticks 0x1_00000002 give 3.
		return (int)ticks ^ (int)(ticks >> 32);
	}
}
