/*
 * Starts a Python server from the stubs directory as one shared xunit fixture and points
 * ActionStatus.StatisticsUrl at it. The constructor makes sure the package file exists, prefixes
 * PATH, launches the server with a temporary statistics file, and blocks until its port accepts
 * connections. Tests read the recorded lines through Statistics, and Dispose kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Downloader.StatisticsMessaging;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Downloader.Tests
{
    /// <summary>
    /// Runs the stand-in web server of stubs/ on the port of App.config, and puts stubs/ first on PATH (msiexec)
    /// </summary>
    public class StandIn : IDisposable
    {
        public const string Url = "http://127.0.0.1:8765/";
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(SourceDirectory(), "..", "stubs"));
        public static readonly string Package = Path.Combine(Stubs, "www", "BelvoTo.msi");
        private readonly string statistics = Path.GetTempFileName();
        private readonly Process server;

        public StandIn()
        {
            // The package is 3,000,000 random bytes, created only when missing and then reused by
            // later runs.
            if (!System.IO.File.Exists(Package))
            {
                var bytes = new byte[3000000];
                new Random().NextBytes(bytes);
                System.IO.File.WriteAllBytes(Package, bytes);
            }
            // The stubs directory is put first, so its programs are found before same-named ones;
            // the separator is the Unix colon.
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            ActionStatus.StatisticsUrl = Url + "statistics";
            server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Stubs, "server.py")}\" 8765 \"{statistics}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Retries every 200 ms until a TCP connect succeeds, so no test runs before the server
            // listens.
            while (true)
            {
                try { new TcpClient("127.0.0.1", 8765).Close(); return; }
                catch (SocketException) { Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// Parses each line of the statistics file as its own JSON object.
        /// </summary>
        public List<JObject> Statistics()
        {
            return System.IO.File.ReadAllLines(statistics).Select(JObject.Parse).ToList();
        }

        public static string TempDirectory()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// CallerFilePath fills in this source file's compile-time path, so stubs is found beside
        /// the source tree, not the build output.
        /// </summary>
        private static string SourceDirectory([CallerFilePath] string path = "")
        {
            return Path.GetDirectoryName(path);
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}
