using System.IO;
using System.Threading;
using Xunit;

namespace Downloader.Tests
{
    [Collection("StandIn")]
    public class AsyncDownloaderTests
    {
        private readonly byte[] served = System.IO.File.ReadAllBytes(StandIn.Package);
        private readonly string directory = StandIn.TempDirectory();

        private File Download(bool resume)
        {
            var downloader = new AsyncDownloader { LocalDirectory = directory };
            var completed = new ManualResetEventSlim();
            downloader.DownloadingFileCompleted += (sender, e) => completed.Set();
            downloader.AddFile(StandIn.Url + "BelvoTo.msi", resume);
            downloader.StartDownload();
            Assert.True(completed.Wait(30000), "the download did not complete");
            Assert.Equal(served, System.IO.File.ReadAllBytes(Path.Combine(directory, "BelvoTo.msi")));
            return downloader.Files[0];
        }

        [Fact]
        public void NewDownloadCompletesWithTheServedBytes()
        {
            Assert.True(Download(false).IsComplete);
        }

        [Fact]
        public void ResumedDownloadCompletesAPartlyPresentFile()
        {
            using (var partial = System.IO.File.Create(Path.Combine(directory, "BelvoTo.msi")))
                partial.Write(served, 0, served.Length / 3);

            Assert.Equal(served.Length, Download(true).BytesReceived);
        }

        [Fact]
        public void ResumedDownloadOfACompleteFileCompletes()
        {
            System.IO.File.WriteAllBytes(Path.Combine(directory, "BelvoTo.msi"), served);

            var file = Download(true);

            Assert.True(file.IsComplete);
            Assert.Equal(served.Length, file.BytesReceived);
        }
    }
}
