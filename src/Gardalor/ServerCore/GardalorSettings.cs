/*
 * The server's settings as read from its JSON file, with the users, camera channel ids and named
 * servers the rest of the server uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Gardalor.ServerCore
{
    /// <summary>
    /// The settings file that ships with the server (gardalor.json).
    /// </summary>
    public class GardalorSettings
    {
        public int Port { get; set; }
        /// <summary>
        /// Used when the file leaves the folder out; Load then resolves it against the file's
        /// folder.
        /// </summary>
        public string DataFolder { get; set; } = "data";
        public string ServerName { get; set; }
        public string Edition { get; set; }
        public int ProtocolVersion { get; set; }
        public List<UserSettings> Users { get; set; } = new List<UserSettings>();
        /// <summary>
        /// ServerContext.Configure makes one real-time channel per id, and SettingsConfigReader
        /// checks ids against this list.
        /// </summary>
        public List<Guid> CameraChannels { get; set; } = new List<Guid>();
        public List<ServerSettings> Servers { get; set; } = new List<ServerSettings>();

        /// <summary>
        /// Reads the file; a relative data folder is taken from the file's own folder.
        /// </summary>
        public static GardalorSettings Load(string path)
        {
            GardalorSettings settings = JsonSerializer.Deserialize<GardalorSettings>(File.ReadAllText(path));
            // Path.Combine keeps an absolute folder as it is. Example: file
            // /srv/conf/gardalor.json with "data" gives /srv/conf/data.
            settings.DataFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), settings.DataFolder);
            return settings;
        }
    }

    public class UserSettings
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public bool CanConfigure { get; set; }
    }

    public class ServerSettings
    {
        /// <summary>
        /// SettingsConfigReader.FindServer matches this name exactly and returns the first match.
        /// </summary>
        public string Name { get; set; }
        public bool UseFastReservation { get; set; }
    }
}
