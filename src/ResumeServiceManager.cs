using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using log4net;

namespace Downloader
{
    static class ResumeServiceManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Copies the program's own files into the resume folder, so that a later silent run can start from there
        /// </summary>
        public static void CopyFiles()
        {
            Directory.CreateDirectory(Program.localAppDataTempPath);
            foreach (var file in Directory.GetFiles(Application.StartupPath))
            {
                System.IO.File.Copy(file, Path.Combine(Program.localAppDataTempPath, Path.GetFileName(file)), true);
            }
            log.Info("Downloader files are copied to: " + Program.localAppDataTempPath);
        }

        /// <summary>
        /// Ends the other running instance of the downloader and waits until it has exited
        /// </summary>
        public static void StopDownloader()
        {
            var current = Process.GetCurrentProcess();
            foreach (var process in Process.GetProcessesByName(current.ProcessName))
            {
                using (process)
                {
                    if (process.Id == current.Id)
                        continue;

                    log.Info("Stopping the running downloader: " + process.Id);
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Deletes what CopyFiles has copied
        /// </summary>
        public static void Stop()
        {
            foreach (var file in Directory.GetFiles(Application.StartupPath))
            {
                var copy = Path.Combine(Program.localAppDataTempPath, Path.GetFileName(file));
                if (System.IO.File.Exists(copy))
                    System.IO.File.Delete(copy);
            }
        }
    }
}
