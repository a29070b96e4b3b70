/*
 * Declares two public, writable static flags that start false and are shared process-wide.
 */
using System;

public static partial class DateTimeHasher
{
    public static bool IsInitialized = false;
    public static bool IsEnabled = false;
}
