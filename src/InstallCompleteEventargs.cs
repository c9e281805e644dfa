/*
 * Event data holding an installer's exit code and whether it ran .NET or an MSI.
 */
using System;

namespace Downloader
{
    class InstallCompleteEventargs : EventArgs
    {
        public enum DownloadFileType { DotNet, MSI }

        public int ExitCode { get; set; }

        public DownloadFileType FileType { get; set; }
    }
}
