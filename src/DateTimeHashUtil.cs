/*
 * Hashes a DateTime by XORing the low and high 32 bits of its ticks.
 */
using System;

public static class DateTimeHashUtil
{
	public static bool IsPrimed;

	public static bool IsVerified;

	public static int ComputeTicksHash(DateTime a)
	{
		return (int)a.Ticks ^ (int)(a.Ticks >> 32);
	}
}
