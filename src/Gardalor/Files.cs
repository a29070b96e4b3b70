using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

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
        /// The licence file that a soft-key install writes.
        /// </summary>
        public static string GetPathToLicFile()
        {
            return Path.Combine(GetDataFolder(), "licence.lic");
        }

        /// <summary>
        /// The loader's hash file: the stored version, then the vendor-code records.
        /// </summary>
        public static string GetLoaderHashFilePath()
        {
            return Path.Combine(GetDataFolder(), "loader.md5");
        }

        /// <summary>
        /// The folder of the running program.
        /// </summary>
        public static string GetMyPath()
        {
            return AppContext.BaseDirectory;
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

        /// <summary>
        /// Keeps a copy of the licence file, if there is one, beside it as .bak.
        /// </summary>
        public static void BackupLicenceFiles(string path)
        {
            if (File.Exists(path))
            {
                File.Copy(path, path + ".bak", true);
            }
        }

        /// <summary>
        /// The file's bytes, or null when it can't be read.
        /// </summary>
        public static byte[] ReadFile(string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static bool WriteFile(string path, byte[] data)
        {
            try
            {
                File.WriteAllBytes(path, data);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        public static void SavePackedUpdates(string path, byte[] data)
        {
            File.WriteAllBytes(path, data);
        }
    }

    public static class ByteBufferHelper
    {
        private static readonly ConcurrentDictionary<string, object> _fileLocks = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Runs the action while no other thread of this process holds the same file's lock.
        /// </summary>
        public static void WithFileLock(string path, Action action)
        {
            lock (_fileLocks.GetOrAdd(Path.GetFullPath(path), _ => new object()))
            {
                action();
            }
        }
    }

    public static class MD5Helper
    {
        public static string MD5HashFromFile(string path)
        {
            return MD5Hash(File.ReadAllBytes(path));
        }

        public static string MD5Hash(byte[] data)
        {
            return Convert.ToHexString(MD5.HashData(data));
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
            return ByteValidator.ReadFile(AppPaths.GetKeyImagePath()) ?? new byte[0];
        }

        /// <summary>
        /// Whether the licence key in use is a HASP key.
        /// </summary>
        public static bool IsHasp()
        {
            return ServerContext.GetHasp() != null;
        }

        public static int GetRecordCount()
        {
            var file = new FileInfo(AppPaths.GetKeyImagePath());
            long length = file.Exists ? file.Length : 0;
            return length < HeaderSize ? 0 : (int)((length - HeaderSize) / RecordSize);
        }
    }

    /// <summary>
    /// The time slots of a day that a licence selects by index: one an hour, in milliseconds.
    /// </summary>
    public static class TimeSlots
    {
        private const int SlotMilliseconds = 3600000;

        public static int[] GetSlotStarts()
        {
            int[] starts = new int[24];
            for (int i = 0; i < starts.Length; i++)
            {
                starts[i] = i * SlotMilliseconds;
            }
            return starts;
        }

        public static int[] GetSlotEnds()
        {
            int[] ends = GetSlotStarts();
            for (int i = 0; i < ends.Length; i++)
            {
                ends[i] += SlotMilliseconds;
            }
            return ends;
        }
    }
}
