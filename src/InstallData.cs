/*
 * One queued installation: the process to start and which kind of installer it is.
 */
using System.Diagnostics;

namespace Downloader
{
    class InstallData
    {
        public enum DownloadFileType { MSI, DotNet }

        public ProcessStartInfo ProcessStartInfo { get; set; }

        public DownloadFileType FileType { get; set; }
    }
}
