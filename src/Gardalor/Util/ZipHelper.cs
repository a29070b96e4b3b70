using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Gardalor.Util
{
    public static class ZipHelper
    {
        public class ZipItem
        {
            public string Name { get; set; }
            public byte[] Data { get; set; }
        }

        /// <summary>
        /// The files of a zip archive; throws when the bytes are not one.
        /// </summary>
        public static List<ZipItem> UnzipItems(byte[] zipBytes)
        {
            var items = new List<ZipItem>();
            // The whole archive and every entry are held in memory.
            using (var archive = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    using (Stream entryStream = entry.Open())
                    using (var data = new MemoryStream())
                    {
                        entryStream.CopyTo(data);
                        // FullName keeps the folder path inside the archive. Folder entries come
                        // out with empty Data.
                        items.Add(new ZipItem { Name = entry.FullName, Data = data.ToArray() });
                    }
                }
            }
            return items;
        }
    }
}
