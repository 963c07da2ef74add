using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Torritix.Core
{
    public static class ZipUtil
    {
        /// <summary>
        /// Zips every file below the folder, with paths relative to it, except files that are or
        /// lie below one of the excluded full paths. Files are read with sharing, so log files
        /// still open for writing are included.
        /// </summary>
        public static void ZipUpFolder(string zipPath, string folder, string[] excluded)
        {
            var root = folder.TrimEnd('\\', '/');
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    if (excluded != null && excluded.Any(x => IsSameOrBelow(file, x)))
                        continue;
                    using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var target = archive.CreateEntry(file.Substring(root.Length + 1)).Open())
                        source.CopyTo(target);
                }
            }
        }

        private static bool IsSameOrBelow(string path, string excluded)
        {
            excluded = excluded.TrimEnd('\\', '/');
            return path.Equals(excluded, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(excluded + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
