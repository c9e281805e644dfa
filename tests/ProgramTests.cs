/*
 * Starts the whole program through the start file in StandIn.Stubs and judges each run by its
 * files and by the statuses its installId sent. Silent runs pass /q and four fresh folders: the
 * first receives the package and its log, and the installId is read from the fourth. The
 * interactive run passes nothing, so its folders derive from HOME.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Downloader.Tests
{
    /// <summary>
    /// The built program, started as the README's start command starts it, against the stand-ins
    /// </summary>
    [Collection("StandIn")]
    public class ProgramTests
    {
        private readonly StandIn standIn;

        public ProgramTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        private string[] Run(string home, string arguments, string localAppData, string msiexecSeconds = "1")
        {
            var start = new ProcessStartInfo(Path.Combine(StandIn.Stubs, "start"), arguments) { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            // Removing XDG_DATA_HOME makes local application data resolve to HOME/.local/share.
            // Removing the msiexec variables keeps values set by other tests from reaching the
            // child.
            foreach (var name in new[] { "XDG_DATA_HOME", "MSIEXEC_EXIT_CODE", "MSIEXEC_LOG" })
                start.EnvironmentVariables.Remove(name);
            // The pipe test passes 4 instead of 1, giving the second instance time to connect
            // while the install is under way.
            start.EnvironmentVariables["MSIEXEC_SECONDS"] = msiexecSeconds;
            using (var process = Process.Start(start))
                Assert.True(process.WaitForExit(120000), "the program did not exit by itself");

            // The installId file from this run picks out its messages, whose statuses come back in
            // the order they were sent.
            var installId = System.IO.File.ReadAllText(Path.Combine(localAppData, "installId"));
            return standIn.Statistics().Where(message => (string)message["installId"] == installId)
                .Select(message => (string)message["status"]).Where(status => status != null).ToArray();
        }

        [Fact]
        public void SilentInstallDownloadsAndInstallsThePackage()
        {
            var folders = Enumerable.Range(0, 4).Select(i => StandIn.TempDirectory()).ToArray();

            var statuses = Run(StandIn.TempDirectory(), "/q " + string.Join(" ", folders), folders[3]);

            var package = Path.Combine(folders[0], "BelvoTo.msi");
            Assert.Equal(System.IO.File.ReadAllBytes(StandIn.Package), System.IO.File.ReadAllBytes(package));
            // The log beside the package must record that package's path being installed.
            Assert.Contains("Installing package: " + package, System.IO.File.ReadAllText(Path.Combine(folders[0], "BelvoTo.log")));
            Assert.Equal(new[] { "DownloaderInitialization", "DownloaderEnterSilentMode", "Start", "Completed" }, statuses);
        }

        [Fact]
        public async Task SilentInstallGoesOnWhenASecondInstanceLeavesThePipe()
        {
            var folders = Enumerable.Range(0, 4).Select(i => StandIn.TempDirectory()).ToArray();
            var secondInstance = Task.Run(() =>
            {
                // The log file appearing is taken as the sign that installation has begun.
                Assert.True(SpinWait.SpinUntil(() => System.IO.File.Exists(Path.Combine(folders[0], "BelvoTo.log")), 60000));
                using (var client = new NamedPipeClientStream("stop-downloader-pipe"))
                {
                    client.Connect(5000);
                    // The running instance must write the byte 1 into the pipe, and the statuses
                    // must still match an undisturbed silent run.
                    Assert.Equal(1, client.ReadByte());
                }
            });

            var statuses = Run(StandIn.TempDirectory(), "/q " + string.Join(" ", folders), folders[3], "4");

            await secondInstance;
            Assert.Equal(new[] { "DownloaderInitialization", "DownloaderEnterSilentMode", "Start", "Completed" }, statuses);
        }

        [Fact]
        public void InteractiveInstallShowsTheWindowAndInstallsIntoTheUsersFolders()
        {
            var home = StandIn.TempDirectory();

            var statuses = Run(home, "", Path.Combine(home, ".local", "share", "BelvoTo"));

            // Without /q the resume folder derives from HOME and must hold the program's own files
            // and the downloaded package.
            var resumeFolder = Path.Combine(home, ".local", "share", "Temp", "BelvoTo_resume");
            Assert.True(System.IO.File.Exists(Path.Combine(resumeFolder, "Downloader.exe")));
            Assert.Equal(System.IO.File.ReadAllBytes(StandIn.Package), System.IO.File.ReadAllBytes(Path.Combine(resumeFolder, "BelvoTo.msi")));
            // There is no DownloaderEnterSilentMode status here, unlike in the silent runs.
            Assert.Equal(new[] { "DownloaderInitialization", "Start", "Completed" }, statuses);
        }

        [Fact]
        public void InstalledProductIsNeitherDownloadedNorInstalled()
        {
            var folders = Enumerable.Range(0, 4).Select(i => StandIn.TempDirectory()).ToArray();
            var keyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BelvoToTest";
            using (var key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                // An uninstall entry under the program's own product name makes the product count
                // as installed.
                key.SetValue("DisplayName", Program.ProductName);
                key.SetValue("DisplayVersion", "1.0.0");
            }
            try
            {
                var statuses = Run(StandIn.TempDirectory(), "/q " + string.Join(" ", folders), folders[3]);

                // Nothing may be downloaded, and no status after DownloaderEnterSilentMode may be
                // sent.
                Assert.Empty(Directory.GetFiles(folders[0]));
                Assert.Equal(new[] { "DownloaderInitialization", "DownloaderEnterSilentMode" }, statuses);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyName);
            }
        }
    }
}
