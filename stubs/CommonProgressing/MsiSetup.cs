// Small working replacement of the maker's external CommonProgressing library (MsiSetup only):
// runs msiexec on a package and reports when it has exited.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace CommonProgressing.ExternalMsi
{
    public class MsiSetup
    {
        public event EventHandler SetupComplete;

        public int ExitCode { get; private set; }

        public string LogFile { get; }

        public string MsiFile { get; }

        public MsiSetup(string msiFile, string arguments, bool quiet)
        {
            MsiFile = msiFile;
            LogFile = Path.ChangeExtension(msiFile, ".log");

            var process = new Process
            {
                StartInfo = new ProcessStartInfo("msiexec", string.Format("/i \"{0}\" {1} /l*v \"{2}\"{3}", msiFile, arguments, LogFile, quiet ? " /qn" : "")) { UseShellExecute = false },
                EnableRaisingEvents = true
            };
            process.Exited += (sender, e) =>
            {
                ExitCode = ReadExitCode(process.ExitCode);
                process.Dispose();
                SetupComplete?.Invoke(this, EventArgs.Empty);
            };
            process.Start();
        }

        // An exit code has 8 bits outside Windows; the verbose log holds the whole code that msiexec returned.
        private int ReadExitCode(int processExitCode)
        {
            var match = File.Exists(LogFile) ? Regex.Match(File.ReadAllText(LogFile), @"MainEngineThread is returning (\d+)") : Match.Empty;
            return match.Success ? int.Parse(match.Groups[1].Value) : processExitCode;
        }
    }
}
