using System;

public static class TickHasher
{
	public static bool IsReady;

		public static bool IsEnabled;
	
	public static int GetTicksHash(DateTime a) {
	    long e = a.Ticks;
	    // Folds high and low 32 bits together so both affect the hash.
	    return (int)e ^ (int)(e >> 32);
	}
}
