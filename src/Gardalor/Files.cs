using System.IO;

namespace Gardalor
{
    /// <summary>
    /// Where the server keeps its files: under the settings' data folder.
    /// </summary>
    public static class AppPaths
    {
        public static string GetDataFolder()
        {
            return ServerContext.ServerSettings.DataFolder;
        }

        /// <summary>
        /// Tells server instances on one machine apart.
        /// </summary>
        public static string GetInstanceSuffix()
        {
            return ServerContext.ServerSettings.ServerName;
        }

        /// <summary>
        /// The file that holds the id of the active HASP key.
        /// </summary>
        public static string GetIdFilePath()
        {
            return Path.Combine(GetDataFolder(), "key.id");
        }

        /// <summary>
        /// The key image: a 24-byte header, then records of 312 bytes.
        /// </summary>
        public static string GetKeyImagePath()
        {
            return Path.Combine(GetDataFolder(), "keyimage.dat");
        }
    }

    public static class ByteValidator
    {
        public static bool IsValid(string path)
        {
            return File.Exists(path);
        }

        public static byte[] ReadAll(string path)
        {
            return File.ReadAllBytes(path);
        }
    }

    /// <summary>
    /// The key image file.
    /// </summary>
    public static class KeyDataStore
    {
        private const int HeaderSize = 24;
        private const int RecordSize = 312;

        /// <summary>
        /// The key image, empty when there is none.
        /// </summary>
        public static byte[] GetData()
        {
            string path = AppPaths.GetKeyImagePath();
            return ByteValidator.IsValid(path) ? ByteValidator.ReadAll(path) : new byte[0];
        }

        public static int GetRecordCount()
        {
            int length = GetData().Length;
            return length < HeaderSize ? 0 : (length - HeaderSize) / RecordSize;
        }
    }
}
