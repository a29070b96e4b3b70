using System;

public static partial class DateTimeHasher
{
	public static bool FirstFlag = false;
	public static bool SecondFlag = false;
	public static int ComputeTickHash(DateTime value)
	{
		var ticks = value.Ticks;
		var low = (int)ticks;
		// XOR of high and low 32 bits; same as long.GetHashCode folding.
		return (low ^ (int)((ticks >> 32)));
	}
}
