/*
 * Hashes a DateTime's tick count into an int.
 */
using System;

public static class TickHasher
{
	public static bool IsReady;

		public static bool IsEnabled;
	
	public static int GetTicksHash(DateTime value) {
	    long ticks = value.Ticks;
	    // XOR folds the high 32 bits onto the low 32.
	    return (int)ticks ^ (int)(ticks >> 32);
	}
}
