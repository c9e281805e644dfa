/*
 * Drives InstallationQueue through MSI and .NET installs with various exit codes. It checks both
 * the CompleteInstall data and the order of statuses that reach the statistics server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Downloader.StatisticsMessaging;
using Xunit;

namespace Downloader.Tests
{
    [Collection("StandIn")]
    public class InstallationQueueTests
    {
        private readonly StandIn standIn;
        private readonly AutoResetEvent allInstalled = new AutoResetEvent(false);
        private InstallCompleteEventargs completed;
        private int queued;

        public InstallationQueueTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// Sets, through the inherited environment, the exit code and log text expected from the
        /// child msiexec. It then queues one install, starts it with the count of files queued so
        /// far, and waits up to 30 s for AllFilesInstalledEvent.
        /// </summary>
        private void Install(InstallData.DownloadFileType type, string file, string msiexecExitCode = "0", string msiexecLog = null)
        {
            Environment.SetEnvironmentVariable("MSIEXEC_EXIT_CODE", msiexecExitCode);
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", msiexecLog);
            InstallationQueue.Add(new InstallData { ProcessStartInfo = new ProcessStartInfo(file), FileType = type });
            InstallationQueue.ExecuteInstallation(++queued);
            Assert.True(allInstalled.WaitOne(30000), "AllFilesInstalledEvent was not raised");
        }

        // InstallationQueue counts installed files across calls, so its cases run in this one test
        [Fact]
        public void InstallationResultFollowsTheExitCode()
        {
            var installId = Guid.NewGuid().ToString();
            var msi = Path.Combine(StandIn.TempDirectory(), "BelvoTo.msi");
            System.IO.File.WriteAllText(msi, "package");
            // The queue's events are static, so these handlers stay subscribed for every case
            // below.
            InstallationQueue.CompleteInstall += (sender, e) => completed = e;
            InstallationQueue.AllFilesInstalledEvent += (sender, e) => allInstalled.Set();
            ActionStatus.Initialize(installId, "1.0.0.0", "", false, "", "", "");

            Install(InstallData.DownloadFileType.MSI, msi);
            Assert.Equal(InstallCompleteEventargs.DownloadFileType.MSI, completed.FileType);
            Assert.Equal(0, completed.ExitCode);
            Assert.True(InstallationQueue.IsMsiInstalled);

            var path = Environment.GetEnvironmentVariable("PATH");
            // With PATH pointing at a temp folder, msiexec is not found, and the install must
            // count as failed.
            Environment.SetEnvironmentVariable("PATH", StandIn.TempDirectory());
            try
            {
                Install(InstallData.DownloadFileType.MSI, msi);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            Assert.False(InstallationQueue.IsMsiInstalled);

            // 1602 is the Windows Installer user-cancel code and is expected to map to
            // UserCancellation.
            Install(InstallData.DownloadFileType.MSI, msi, "1602");
            Assert.Equal(1602, completed.ExitCode);
            Assert.False(InstallationQueue.IsMsiInstalled);

            // A 1603 whose log mentions Error 1925 must yield MsiInstallerInsufficientPermission,
            // then MSIInstallationError, plus an upload of the log as MsiLog.
            Install(InstallData.DownloadFileType.MSI, msi, "1603", "Error 1925. You do not have sufficient privileges");
            Assert.False(InstallationQueue.IsMsiInstalled);

            // For .NET the given file itself is started; its exit code 5 is reported unchanged and
            // counts as failed.
            Install(InstallData.DownloadFileType.DotNet, Path.Combine(StandIn.Stubs, "msiexec"), "5");
            Assert.Equal(InstallCompleteEventargs.DownloadFileType.DotNet, completed.FileType);
            Assert.Equal(5, completed.ExitCode);

            // A file that cannot be started reports exit code -1.
            Install(InstallData.DownloadFileType.DotNet, Path.Combine(StandIn.TempDirectory(), "absent.exe"));
            Assert.Equal(-1, completed.ExitCode);

            // Stop drains the statistics queue before the messages are read.
            ActionStatus.Stop();
            var messages = standIn.Statistics().Where(message => (string)message["installId"] == installId).ToList();
            // Messages without a status, such as the uploaded log, are filtered out; the list
            // holds three MSI Start entries for four MSI runs.
            Assert.Equal(new[] { "Start", "Completed", "Start", "UserCancellation", "Start", "MsiInstallerInsufficientPermission", "MSIInstallationError",
                "DownloaderDotNetStartInstallation", "DownloaderDotNetInstallationFailed",
                "DownloaderDotNetStartInstallation", "DownloaderDotNetInstallationFailed" }, messages.Select(message => (string)message["status"]).Where(status => status != null));
            Assert.Contains(messages, message => (string)message["FileType"] == "MsiLog" && ((string)message["Content"]).Contains("Error 1925"));
        }
    }
}
