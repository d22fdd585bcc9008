using System;
using System.IO;
using System.Linq;
using VeldaNix.LibCs;

namespace VeldaNix.PCSC.Bridge.Utils
{
    public static class Tools
    {
        /// <summary>
        /// Keeps the newest 'rotate' log files of the directory and deletes the older ones; 0 (or
        /// less) keeps them all.
        /// </summary>
        public static void DirectoryHousekeeping(Logger logger, string directory, int rotate)
        {
            if ((rotate <= 0) || String.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return;

            logger.debug("Housekeeping of {0}, keeping {1} files", directory, rotate);
            foreach (FileInfo file in new DirectoryInfo(directory).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).Skip(rotate))
            {
                try
                {
                    file.Delete();
                    logger.trace("Deleted {0}", file.FullName);
                }
                catch (Exception ex)
                {
                    logger.warning("Failed to delete {0} ({1})", file.FullName, ex.Message);
                }
            }
        }
    }
}
