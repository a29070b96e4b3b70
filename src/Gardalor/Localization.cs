/*
 * Fixed English texts for licence and info-channel messages; each property returns the same
 * constant on every read.
 */
namespace Localization
{
    public static class Strings
    {
        public static class ServerLib
        {
            public static string IncorrectCounters
            {
                get { return "Incorrect licence counters"; }
            }

            public static string counters_unequal
            {
                get { return "counters are unequal"; }
            }

            public static string Error_upred_licence_cluster
            {
                get { return "Error reading the licence's update counter"; }
            }

            public static string UnknownInfoChannel
            {
                get { return "Unknown info channel"; }
            }

            public static string Read_updates_count
            {
                // Ends with a colon and a space so that the count read can be appended straight
                // after it.
                get { return "Licence updates read: "; }
            }
        }
    }
}
