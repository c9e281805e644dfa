/*
 * Mutable state for one download: URL, local path, progress counters, completion and resume flags,
 * and a per-file retry counter.
 */
namespace Downloader
{
    class File
    {
        public string UrlPath { get; set; }

        public string LocalPath { get; set; }

        public string FileName { get; set; }

        public int ProgressPercentage { get; set; }

        public long BytesReceived { get; set; }

        public bool IsComplete { get; set; }

        public bool Resume { get; set; }
        public int RetryCount { get; set; }
    }
}
