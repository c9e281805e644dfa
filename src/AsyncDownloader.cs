/*
 * Downloads a list of HTTP files to a local directory, either through WebClient's asynchronous
 * download or through a synchronous ranged request that continues a partial local file.
 * StartDownload first sums each file's size with HEAD requests into TotalBytes, then starts the
 * stopwatch and launches each file. WebClient callbacks and the ranged loop both write progress
 * into the shared File objects, from which the percentage, bandwidth and remaining-time properties
 * are computed each time they are read. A failed WebClient download falls back to the ranged path
 * with growing pauses, and DownloadingFileCompleted fires per file on success and also when
 * retries run out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Net;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Globalization;
using log4net;
using Downloader.StatisticsMessaging;

namespace Downloader
{
    class AsyncDownloader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Started only after all HEAD sizes are known and stopped once every file is complete; the
        /// bandwidth and remaining-time properties read it, so StartDownload must have run before
        /// they are used.
        /// </summary>
        private Stopwatch sw;

        /// <summary>
        /// Raised with this downloader as sender after each WebClient progress report and after
        /// each buffer written by the ranged download.
        /// </summary>
        public event EventHandler DownloadingProgressChanged;
        /// <summary>
        /// Raised with the File as sender, not this downloader; it also fires when retries are
        /// exhausted, so handlers must check File.IsComplete to tell success from failure.
        /// </summary>
        public event EventHandler DownloadingFileCompleted;

        



        public List<File> Files { get; set; }

        /// <summary>
        /// Sum of HEAD Content-Length values accumulated by StartDownload; it is the denominator
        /// for ProgressPercentage and TimeRemaining.
        /// </summary>
        public long TotalBytes{get; set;}

        public string LocalDirectory { get; set; }


        /// <summary>
        /// Counts HEAD failures across all files in StartDownload; per-file download retries use
        /// File.RetryCount instead.
        /// </summary>
        private int RetryCount { get; set; }

        /// <summary>
        /// Limit for both the HEAD retries in StartDownload and each file's download retries; with
        /// the default of 10, both give up after the 11th failed attempt.
        /// </summary>
        public int MaxRetryCount
        {
            get;
            set;
        } = 10;

        public int Timeout
        {
            get;
            set;
        } = 5;

        /// <summary>
        /// Constructor for singlefile
        /// </summary>
        public AsyncDownloader()
        {
            Files = new List<File>();
        }


        /// <summary>
        /// Constructor for multifile files
        /// </summary>
        public AsyncDownloader(List<string> filesUrl)
        {
            Files = new List<File>();
            // Each URL becomes a File with its UrlPath; unlike AddFile, no FileName is derived
            // from the URL here.
            foreach (var fileUrl in filesUrl)
            {
                var file = new File();
                file.UrlPath = fileUrl;
                file.LocalPath = Path.Combine(LocalDirectory, file.FileName);
                Files.Add(file);
            }
        }


        public void AddFile(string fileUrl)
        {
            var uri = new Uri(fileUrl);
            var file = new File();
            file.UrlPath = fileUrl;
            // The last URI segment becomes the file name: a path /a/b.msi has segments "/", "a/",
            // "b.msi", giving b.msi. LocalDirectory must be set before this call because it is
            // combined into LocalPath.
            file.FileName = uri.Segments[uri.Segments.Length - 1];
            file.LocalPath = Path.Combine(LocalDirectory, file.FileName);
            Files.Add(file);
        }

        /// <summary>
        /// Uses the caller's name as given instead of deriving it from the URL.
        /// </summary>
        public void AddFile(string fileUrl, string fileName)
        {
            var file = new File();
            file.UrlPath = fileUrl;
            file.FileName = fileName;
            file.LocalPath = Path.Combine(LocalDirectory, file.FileName);
            Files.Add(file);
        }

        /// <summary>
        /// Marks the file for the ranged path, so StartDownload calls ResumeDownloadFile instead of
        /// WebClient for it.
        /// </summary>
        public void AddFile(string fileUrl, bool resume)
        {
            var uri = new Uri(fileUrl);
            var file = new File();
            file.UrlPath = fileUrl;
            file.FileName = uri.Segments[uri.Segments.Length - 1];
            file.LocalPath = Path.Combine(LocalDirectory, file.FileName);
            file.Resume = resume;
            Files.Add(file);
        }

        /// <summary>
        /// Progress percentage from 0 to 100
        /// </summary>
        public int ProgressPercentage
        {
            get
            {
                if (Files.Count > 0)
                {
                    long totalBytesReceived = 0;
                    foreach (var file in Files)
                    {
                        totalBytesReceived += file.BytesReceived;
                    }
                    // Truncates rather than rounds, so 9,999 of 10,000 bytes reports 99. It
                    // divides by TotalBytes, which only StartDownload fills.
                    return Convert.ToInt32(Math.Truncate((double)totalBytesReceived / TotalBytes * 100));
                }
                return 0;
            }
        }

        /// <summary>
        /// Progress Mbytes
        /// </summary>
        public double ProgressMBytes
        {
            get
            {
                if (Files.Count > 0)
                {
                    // Bytes to mebibytes rounded to two places: 1,572,864 bytes gives 1.5.
                    return Math.Round(Convert.ToDouble(TotalBytesReceived) / 1024 / 1024, 2);
                }
                return 0;
            }
        }

        public long TotalBytesReceived
        {
            get
            {
                long totalBytesReceived = 0;

                foreach (var file in Files)
                {
                    totalBytesReceived += file.BytesReceived;
                }
                return totalBytesReceived;
            }
        }
        

        public string AvgBandwidth
        {
            get
            {
                // Kibibytes per second over the stopwatch's elapsed time, formatted with the
                // invariant culture: 5,120 bytes in 2 s gives "2.50 kb/s".
                return string.Format(CultureInfo.InvariantCulture, "{0:N2} kb/s", ((TotalBytesReceived / 1024d) / sw.Elapsed.TotalSeconds));
            }
        }
        public double Bandwidth
        {
            get
            {
                // Same rate as AvgBandwidth as a raw number in kibibytes per second.
                return ((TotalBytesReceived / 1024d) / sw.Elapsed.TotalSeconds);
            }
        }

        public TimeSpan TimeRemaining
        {
            get
            {
                // Remaining bytes divided by the average rate so far: with 10,485,760 total and
                // 2,621,440 received in 5 s, the rate is 524,288 B/s and 7,864,320 bytes remain,
                // giving 15 s.
                return TimeSpan.FromSeconds(((TotalBytes - TotalBytesReceived) / (TotalBytesReceived / sw.Elapsed.TotalSeconds)));
            }
        }

        public string AvgTimeRemaining
        {
            get
            {
                var tRemaining = TimeRemaining;
                var remaining = string.Empty;
                // Hours appear only when at least one: 1 h 5 min 7 s gives "1 hr 05 min 07 s",
                // while 4 min 3 s gives "04 min 03 s".
                if (tRemaining.Hours >= 1)
                {
                    remaining += tRemaining.Hours + " hr ";
                }
                remaining += string.Format("{0:00} min {1:00} s", tRemaining.Minutes, tRemaining.Seconds);

                return remaining;
            }
        }
        public bool IsAllFilesComplete
        {
            get
            {
                // True for an empty list, since All has no element to fail on.
                return Files.All(file => file.IsComplete);
            }
        }

        private long GetFileSize(string url)
        {
            // HEAD fetches headers only; GetResponse throws WebException for error statuses, so
            // the OK check catches other non-error codes, and ContentLength is -1 when the server
            // sends no length.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "HEAD";
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    throw new ApplicationException(string.Format("Server can't process file HEAD request {0} with code {1}", url, resp.StatusCode));
                }
                return resp.ContentLength;
            }
        }

        protected virtual void OnDownloadingProgressChanged(EventArgs e)
        {
            // Copying the delegate before the null check keeps a concurrent unsubscribe from
            // nulling it between the check and the call.
            var handler = this.DownloadingProgressChanged;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnDownloadingFileCompleted(File file, EventArgs e)
        {
            log.InfoFormat("File '{0}' downloading from '{1}' is completed.", file.LocalPath, file.UrlPath);
            var handler = this.DownloadingFileCompleted;

            if (handler != null)
            {
                handler(file,e);
            }

            // Stopping the clock once every file is done freezes elapsed time, so later bandwidth
            // readings cover only the download period.
            if (IsAllFilesComplete)
            {
                sw.Stop();
            }
        }

        /// <summary>
        /// Start file download in async mode
        /// </summary>
        public void StartDownload()
        {
            log.Info("Start downloading.");
            bool success = false;
            // i lives outside the retry loop so a retry continues at the file whose HEAD failed
            // and does not add earlier sizes to TotalBytes again: with three files and a failure
            // on the second, the next pass starts at index 1.
            int i = 0;
            sw = new Stopwatch();
            while (!success)
            {
                try
                {
                    for (; i < Files.Count; i++)
                    {
                        // A fresh random query value makes each request URL differ from earlier
                        // ones for the same file.
                        TotalBytes += GetFileSize(Files[i].UrlPath + "?q=" + new Random().Next().ToString());
                    }
                    success = true;
                }
                catch (Exception ex)
                {
                    log.Debug("Exception during getting file size: " + Files[i].UrlPath, ex);
                    success = false;
                    sw.Stop();
                    // RetryCount counts failures across all files; on the 11th with the default
                    // limit, the failing file is reported through the completion event and no
                    // download starts.
                    if (++RetryCount > MaxRetryCount)
                    {
                        OnDownloadingFileCompleted(Files[i], EventArgs.Empty);
                        return;
                    }
                    // Fixed five-second pause between HEAD attempts.
                    Thread.Sleep(5 * 1000);
                }
            }

            // The clock starts only after sizing, so HEAD time and retry pauses are excluded from
            // bandwidth.
            sw.Start();

            foreach (var file in Files)
            {
                if (file.Resume)
                {
                    // ResumeDownloadFile runs synchronously, so each resume file finishes before
                    // the loop moves on, while WebClient downloads return at once.
                    ResumeDownloadFile(file);
                }
                else
                {
                    DownloadFileAsync(file);
                }
            }
        }

        private void DownloadFileAsync(File file)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                    wc.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                    wc.Credentials = CredentialCache.DefaultNetworkCredentials;
                    log.InfoFormat("Start download file '{0}' from '{1}'.", file.LocalPath, file.UrlPath);
                    // The File is passed as the user token, which WebClient hands back as
                    // UserState in both callbacks; errors during the transfer arrive in the
                    // completed callback rather than in this catch.
                    wc.DownloadFileAsync(new Uri(file.UrlPath + "?q=" + new Random().Next().ToString()), file.LocalPath, file);
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception during downloading file: " + file.UrlPath, ex);
                ActionStatus.SendException(ex);
            }
        }

        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // A user state that is not a File is ignored.
            var file = e.UserState as File;
            if (file != null)
            {

                // Only the file's counters change; aggregate values are recomputed when read.
                file.BytesReceived = e.BytesReceived;
                file.ProgressPercentage = e.ProgressPercentage;

                OnDownloadingProgressChanged(EventArgs.Empty);
            }
        }
        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            var file = (File)e.UserState;
            if (e.Error == null)
            {
                file.IsComplete = true;
                OnDownloadingFileCompleted(file, EventArgs.Empty);
            }
            else
            {
                // Each pass tries the ranged download; the loop stops when it succeeds or once
                // RetryCount passes MaxRetryCount, sleeping with growing backoff after each
                // failure.
                while (MaxRetryCount >= file.RetryCount && !ResumeDownloadFile(file))
                {
                    file.RetryCount += 1;

                    log.InfoFormat("'{0}' file's retry count: {1}", file.UrlPath, file.RetryCount);

                    Thread.Sleep(GetBackoffTimeout(file.RetryCount));
                }
                               
                // A successful ResumeDownloadFile has already set IsComplete and raised the event,
                // so this only reports a file that used up its retries.
                if (!file.IsComplete)
                {
                    OnDownloadingFileCompleted(file, EventArgs.Empty);
                }
            }
        }

        private TimeSpan GetBackoffTimeout(int retryCount)
        {
            // n times 2^n seconds: retry 1 waits 2 s, retry 2 waits 8 s, retry 3 waits 24 s, and
            // retry 10 waits 10,240 s.
            return TimeSpan.FromSeconds(retryCount * Math.Pow(2, retryCount));
        }

        /// <summary>
        /// Download with resume option where file url, file path is required parameters
        /// </summary>
        private bool ResumeDownloadFile(File file)
        {
            log.Info("Resume downloading of file: " + file.UrlPath);
            try
            {
                // Data is copied in 1 MiB chunks, with a progress event after each.
                var bufferSize = 1024 * 1024;
                long fileSize = 0;

                var fullPath = file.LocalPath;
                var directoryPath = Path.GetDirectoryName(fullPath);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // The length of any existing local file becomes the resume offset.
                if (System.IO.File.Exists(fullPath))
                {
                    FileInfo fi = new FileInfo(fullPath);
                    fileSize = fi.Length;
                }

                try
                {
                    // If the local length already equals the remote size, the file counts as
                    // complete and no body is requested.
                    if (fileSize == GetFileSize(file.UrlPath))
                    {
                        file.BytesReceived = fileSize;
                        file.IsComplete = true;
                        OnDownloadingFileCompleted(file, EventArgs.Empty);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    log.Debug(string.Format("Can't resume downloading of file '{0}'. Can't get file size", file.UrlPath), ex);
                    // A failed size check returns false without raising the completion event,
                    // leaving the caller to retry.
                    return false;
                }

                // OpenOrCreate keeps existing bytes so they can be continued.
                using (FileStream fs = new FileStream(fullPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                {
                    var request = (HttpWebRequest)WebRequest.Create(file.UrlPath + "?q=" + new Random().Next().ToString());
                    // Requests bytes from the local length to the end, which is bytes=0- for a new
                    // file.
                    request.AddRange(fileSize);
                    file.BytesReceived = fileSize;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // Any status other than 206 means the server sent the whole file, so the
                        // offset drops to 0 and the stream is truncated before writing.
                        if (response.StatusCode != HttpStatusCode.PartialContent)
                            file.BytesReceived = 0;
                        // Setting length and then position to BytesReceived trims anything past
                        // the offset and starts writing there: a 1,000-byte local file answered
                        // with 206 continues at byte 1,000.
                        fs.SetLength(file.BytesReceived);
                        fs.Position = file.BytesReceived;
                        using (var stream = response.GetResponseStream())
                        {
                            var bytesRead = 0;
                            var buffer = new byte[bufferSize];
                            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fs.Write(buffer, 0, bytesRead);

                                // BytesReceived starts at the resume offset, so progress includes
                                // bytes already on disk.
                                file.BytesReceived += bytesRead;

                                OnDownloadingProgressChanged(EventArgs.Empty);
                            }
                        }
                    }
                }
                file.IsComplete = true;
                OnDownloadingFileCompleted(file, EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Resume downloading file is failed: " + file.UrlPath, ex);
                ActionStatus.SendException(ex);
                // Any exception from the request, the stream or the disk is logged, reported and
                // turned into false for the retry loop.
                return false;
            }
        }


    }
}
