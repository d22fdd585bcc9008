using System;
using System.IO;
using System.Linq;
using VeldaNix.LibCs;

namespace VeldaNix.PCSC.Bridge.Utils
{
    public static class Tools
    {
        /// <summary>
        /// Keeps the newest logRotate log files of the directory and deletes the older ones;
        /// 0 (or less) keeps them all.
        /// </summary>
        public static void DirectoryHousekeeping(Logger logger, string directory, int logRotate)
        {
            if ((logRotate <= 0) || !Directory.Exists(directory))
                return;
            foreach (FileInfo file in new DirectoryInfo(directory).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).Skip(logRotate))
            {
                try
                {
                    file.Delete();
                    logger.trace("Housekeeping: {0} deleted", file.FullName);
                }
                catch (Exception ex)
                {
                    logger.warning("Housekeeping: failed to delete {0} ({1})", file.FullName, ex.Message);
                }
            }
        }
    }
}
