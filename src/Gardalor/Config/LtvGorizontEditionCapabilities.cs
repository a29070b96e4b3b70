using System;

namespace Gardalor.Config
{
    public enum ServerEditions
    {
        Standard,
        Demo
    }

    /// <summary>
    /// What the server's edition, named in the settings, allows.
    /// </summary>
    public static class LtvGorizontEditionCapabilities
    {
        public static ServerEditions GetCurrentServerEdition()
        {
            return (ServerEditions)Enum.Parse(typeof(ServerEditions), ServerContext.ServerSettings.Edition, true);
        }

        /// <summary>
        /// A demo edition takes no licence.
        /// </summary>
        public static bool IsSupportInstallLicence(ServerEditions edition)
        {
            return edition != ServerEditions.Demo;
        }
    }
}
