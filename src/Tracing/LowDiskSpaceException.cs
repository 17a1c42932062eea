/*
 * Carries the path and the free and required byte counts of a low disk space condition, with a
 * message that shows both sizes in readable units.
 */
using System;

namespace CrmToOnline
{
    internal class LowDiskSpaceException : Exception
    {
        public string Path { get; }
        public long FreeDiskSpace { get; }
        public long MinimumFreeDiskSpace { get; }

        public LowDiskSpaceException(string path, long freeDiskSpace, long minimumFreeDiskSpace) : base($"Low Disk Space on path '{path}'. Available disk space: {FormatBytes(freeDiskSpace)}. Minimum free disk space: {FormatBytes(minimumFreeDiskSpace)}.")
        {
            FreeDiskSpace = freeDiskSpace;
            MinimumFreeDiskSpace = minimumFreeDiskSpace;
            Path = path;
        }

        /// <summary>
        /// Units step by 1024 and each test is strictly greater, e.g. 1536 bytes gives 1.50 kB
        /// while exactly 1024 stays 1024 Byte; decimal division keeps the two-place fraction,
        /// formatted in the current culture.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            decimal kilobyte = 1024;
            decimal megabyte = 1024 * kilobyte;
            decimal gigabyte = 1024 * megabyte;

            if (bytes > gigabyte)
            {
                return string.Format("{0:F2} GB", bytes / gigabyte);
            }
            else if (bytes > megabyte)
            {
                return string.Format("{0:F2} MB", bytes / megabyte);
            }
            else if (bytes > kilobyte)
            {
                return string.Format("{0:F2} kB", bytes / kilobyte);
            }
            else
            {
                return string.Format("{0} Byte", bytes);
            }
        }
    }
}
