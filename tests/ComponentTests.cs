/*
 * Tests MsiInterop, SiteConnectionChecker, and the path from an unhandled UI exception to the
 * statistics server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Downloader.API;
using Downloader.StatisticsMessaging;
using Microsoft.Win32;
using Xunit;

namespace Downloader.Tests
{
    [Collection("StandIn")]
    public class ComponentTests
    {
        private readonly StandIn standIn;

        public ComponentTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void ProductVersionIsReadFromTheUninstallKeys()
        {
            // A fresh GUID in the key and display name keeps the lookup from matching a real
            // product. The finally block removes the key even if an assert fails.
            var keyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Guid.NewGuid();
            using (var key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue("DisplayName", "Product " + keyName);
                key.SetValue("DisplayVersion", "2.5.1");
            }
            try
            {
                Assert.Equal("2.5.1", MsiInterop.GetProductVersion("Product " + keyName));
                Assert.Equal(string.Empty, MsiInterop.GetProductVersion("Absent " + keyName));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyName);
            }
        }

        [Fact]
        public void ConnectionCheckerNeedsOneAnsweringAddress()
        {
            // Loopback ports 1 and 2 are expected to refuse, so only StandIn.Url can answer.
            Assert.True(new SiteConnectionChecker(new[] { "http://127.0.0.1:1/", StandIn.Url }).IsAnyResponse());
            Assert.False(new SiteConnectionChecker(new[] { "http://127.0.0.1:1/", "http://127.0.0.1:2/" }).IsAnyResponse());
        }

        [Fact]
        public void UnhandledExceptionAndFilesReachTheStatisticsServer()
        {
            var installId = Guid.NewGuid().ToString();
            var logFile = Path.Combine(StandIn.TempDirectory(), "setup.log");
            System.IO.File.WriteAllText(logFile, "log text");
            // Quiet mode keeps UIThreadException from opening a message box, which would block the
            // test.
            Program.isQuietMode = true;

            // This status is queued before Initialize, yet it must carry installId. That works
            // because shared fields are merged when the message is sent.
            ActionStatus.SendStatus(Status.Start);
            ActionStatus.Initialize(installId, "1.0.0.0", "http://referrer", true, "hwid", "emulator", "com.package");
            MainForm.UIThreadException(null, new ThreadExceptionEventArgs(new InvalidOperationException("broken")));
            ActionStatus.SendFile(logFile, FileMessage.UploadFileType.MsiLog);
            // Stop waits until the queue is posted, so the server holds all four messages before
            // they are read back.
            ActionStatus.Stop();

            var messages = standIn.Statistics().Where(message => (string)message["installId"] == installId).ToList();
            // The second Status is the GeneralError that UIThreadException sends before its
            // Exception message.
            Assert.Equal(new[] { "Status", "Status", "Exception", "File" }, messages.Select(message => (string)message["kind"]));
            Assert.All(messages, message => Assert.Equal("com.package", (string)message["apkPackageName"]));
            Assert.Equal("GeneralError", (string)messages[1]["status"]);
            Assert.Equal("broken", (string)messages[2]["Message"]);
            Assert.Equal("log text", (string)messages[3]["Content"]);
            Assert.Equal("MsiLog", (string)messages[3]["FileType"]);
        }
    }
}
