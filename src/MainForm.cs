/*
 * Runs the download and install behind a small progress window. Once the window handle exists, it
 * starts an AsyncDownloader on a worker task; when the package file arrives, it hands the file to
 * InstallationQueue. Downloader and queue events come from other threads, so each handler posts
 * its UI work through BeginInvoke. Every outcome ends in Close: product already present, failed
 * download, or all installs finished. In quiet mode no error boxes are shown.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using Downloader.StatisticsMessaging;

namespace Downloader
{
    partial class MainForm : Form
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private AsyncDownloader downloader;

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// In quiet mode the window is never shown, its work is done all the same
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            // Creating the handle here makes OnHandleCreated run, and with it the whole download,
            // even though the window never becomes visible.
            if (Program.isQuietMode && !IsHandleCreated)
                CreateHandle();

            base.SetVisibleCore(value && !Program.isQuietMode);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // OnHandleCreated runs again if the handle is recreated; this guard keeps a second
            // downloader from being started.
            if (downloader != null)
                return;

            downloader = new AsyncDownloader { LocalDirectory = Program.localAppDataTempPath };

            if (Program.emulatorInstalled)
            {
                log.Info("Emulator is installed, nothing to download.");
                // Close is posted rather than called, so it runs from the message loop after
                // handle creation has finished.
                BeginInvoke((Action)Close);
                return;
            }

            downloader.DownloadingProgressChanged += Downloader_DownloadingProgressChanged;
            downloader.DownloadingFileCompleted += Downloader_DownloadingFileCompleted;
            InstallationQueue.StartInstall += InstallationQueue_StartInstall;
            InstallationQueue.AllFilesInstalledEvent += InstallationQueue_AllFilesInstalledEvent;

            downloader.AddFile(Program.msiUrl, Program.isMSINeedResume);
            // StartDownload runs on a pool thread, so the UI thread keeps pumping messages while
            // the download works.
            Task.Run(() => downloader.StartDownload());
        }

        private void Downloader_DownloadingProgressChanged(object sender, EventArgs e)
        {
            if (downloader.TotalBytesReceived == 0)
                return;

            var text = string.Format("{0} MB, {1}, {2} remaining", downloader.ProgressMBytes, downloader.AvgBandwidth, downloader.AvgTimeRemaining);
            // Text and percentage are read on the event's thread before posting, so the UI shows
            // the values of this very event.
            var percentage = downloader.ProgressPercentage;
            BeginInvoke((Action)(() =>
            {
                progressBar.Value = percentage;
                statusLabel.Text = text;
            }));
        }

        private void Downloader_DownloadingFileCompleted(object sender, EventArgs e)
        {
            // The sender is the File that finished; IsComplete separates a finished download from
            // one that gave up.
            var file = (File)sender;
            if (file.IsComplete)
            {
                InstallationQueue.Add(new InstallData { ProcessStartInfo = new ProcessStartInfo(file.LocalPath), FileType = InstallData.DownloadFileType.MSI });
                InstallationQueue.ExecuteInstallation(1);
                return;
            }

            log.Error("Downloading failed: " + file.UrlPath);
            BeginInvoke((Action)(() =>
            {
                if (!Program.isQuietMode)
                    MessageBox.Show(string.Format("Can't download '{0}'.", file.UrlPath), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }));
        }

        private void InstallationQueue_StartInstall(object sender, EventArgs e)
        {
            BeginInvoke((Action)(() => statusLabel.Text = string.Format("Installing {0}...", Program.ProductName)));
        }

        private void InstallationQueue_AllFilesInstalledEvent(object sender, EventArgs e)
        {
            BeginInvoke((Action)(() =>
            {
                if (!InstallationQueue.IsMsiInstalled && !Program.isQuietMode)
                    MessageBox.Show(string.Format("{0} is not installed.", Program.ProductName), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }));
        }

        public static void UIThreadException(object sender, ThreadExceptionEventArgs t)
        {
            log.Error("UI thread unhandled exception.", t.Exception);

            // GeneralError is queued before the exception, so the server receives a Status message
            // and then an Exception message.
            ActionStatus.SendStatus(Status.GeneralError);
            ActionStatus.SendException(t.Exception);

            if (!Program.isQuietMode)
                MessageBox.Show(string.Format("Exception: {0}. At: {1}.", t.Exception.Message, t.Exception.StackTrace), "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
