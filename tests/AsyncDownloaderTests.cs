/*
 * Checks AsyncDownloader against a server that serves StandIn.Package. The cases are fresh
 * downloads; resumes over partial, wrong or complete local files; and giving up on an absent file.
 */
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Downloader.Tests
{
    [Collection("StandIn")]
    public class AsyncDownloaderTests
    {
        private readonly byte[] served = System.IO.File.ReadAllBytes(StandIn.Package);
        private readonly string directory = StandIn.TempDirectory();

        /// <summary>
        /// Downloads one package file and waits up to 30 s for DownloadingFileCompleted. It then
        /// requires the local file to match the served bytes exactly and returns the downloader's
        /// first File.
        /// </summary>
        private File Download(bool resume, string url = StandIn.Url)
        {
            var downloader = new AsyncDownloader { LocalDirectory = directory };
            var completed = new ManualResetEventSlim();
            downloader.DownloadingFileCompleted += (sender, e) => completed.Set();
            downloader.AddFile(url + "BelvoTo.msi", resume);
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
            // The local file holds the first third of the package, so a resume needs only the
            // rest; BytesReceived must still count the whole length.
            using (var partial = System.IO.File.Create(Path.Combine(directory, "BelvoTo.msi")))
                partial.Write(served, 0, served.Length / 3);

            Assert.Equal(served.Length, Download(true).BytesReceived);
        }

        [Fact]
        public void ResumedDownloadReplacesAPartlyPresentFileThatTheServerSendsWhole()
        {
            // Here the partial file is zeros and the listener ignores any range, always sending
            // the full body. The byte check in Download passes only if the downloader overwrites
            // rather than appends.
            System.IO.File.WriteAllBytes(Path.Combine(directory, "BelvoTo.msi"), new byte[served.Length / 3]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8766/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var response = listener.GetContext().Response;
                    response.ContentLength64 = served.Length;
                    response.Close(served, false);
                }
            });
            try
            {
                Assert.Equal(served.Length, Download(true, "http://127.0.0.1:8766/").BytesReceived);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ResumedDownloadOfACompleteFileCompletes()
        {
            System.IO.File.WriteAllBytes(Path.Combine(directory, "BelvoTo.msi"), served);

            var file = Download(true);

            Assert.True(file.IsComplete);
            Assert.Equal(served.Length, file.BytesReceived);
        }

        [Fact]
        public void DownloadOfAnAbsentFileFailsOnceItsRetriesAreSpent()
        {
            // MaxRetryCount 0 makes the first failure final.
            var downloader = new AsyncDownloader { LocalDirectory = directory, MaxRetryCount = 0 };
            File failed = null;
            downloader.DownloadingFileCompleted += (sender, e) => failed = (File)sender;
            downloader.AddFile(StandIn.Url + "absent.msi");

            // StartDownload runs on its own thread, so a hang shows up as a failed Join after 30 s
            // rather than a stuck test.
            var download = new Thread(downloader.StartDownload) { IsBackground = true };
            download.Start();
            Assert.True(download.Join(30000), "the download did not give up");
            Assert.False(failed.IsComplete);
        }
    }
}
