/*
 * Starts the downloader and carries it through to the main window: it sets up log4net, keeps to
 * one instance through a global mutex and a named pipe, and reads settings from app.config. It
 * then downloads the application JSON, probes the machine, resolves the MSI URL and runs MainForm.
 * Main fixes the order of steps: ArgsConfig may replace the user paths before jsonFile is built
 * from them, and ReadApplicationData fills apkPackageName and referrerUrl before Initialization
 * passes them to ActionStatus. State lives in static fields that Main and its helpers fill in that
 * order. A quiet-mode instance also serves a pipe that tells a later launch whether an MSI install
 * is under way.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Downloader.Helpers;
using log4net;
using log4net.Config;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Downloader.API;
using Downloader.StatisticsMessaging;

namespace Downloader
{
    static partial class Program
    {
        /// <summary>
        /// The logger is named after the declaring type, so its entries carry this class's full
        /// name.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Read once when the type initializes; GetMsiUrl fetches a JSON document from this
        /// address.
        /// </summary>
        public static readonly string InstallerUrl = ConfigurationManager.AppSettings["InstallerUrl"];
        private static string bandwidth = string.Empty;

        public static ApplicationData applicationData = null;
        public static string jsonFile = string.Empty;

        public static bool haxmInstalled = false;

        public static string haxmData = string.Empty;
        public static string virtualizationData = string.Empty;

        public static string referrerUrl = string.Empty;

        public static string installId = string.Empty;

        /// <summary>
        /// These four paths come from UsersPathUtility at type initialization; ArgsConfig may
        /// replace each one from positional arguments 1 to 4.
        /// </summary>
        public static string localAppDataPath = Path.Combine(UsersPathUtility.GetLoggedUserLocalApplicationDataPath(), "BelvoTo");
        public static string localAppDataTempPath = Path.Combine(UsersPathUtility.GetLoggedUserLocalApplicationDataTempPath(), "BelvoTo_resume");
        public static string profileUserPath = UsersPathUtility.GetLoggedUserProfilePath();
        public static string desktopUserPath = UsersPathUtility.GetLoggedUserDesktopPath();

        public static string hwid = string.Empty;

        public static string gameJsonUrl;

        public static bool isQuietMode = false;
        public static bool emulatorInstalled = false;
        public static bool is64OS = Wow.Is64BitOperatingSystem;

        /// <summary>
        /// For a 32-bit process on a 64-bit system, SpecialFolder.ProgramFiles resolves to the x86
        /// Program Files folder.
        /// </summary>
        public static string installPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BelvoTo");

        public const string ProductName = "BelvoTo";
        public const string ProductVersion = "1.0.0.0";

        public const string DotNetFramework451Url = @"http://downloads.example/installer/NDP451-KB2858728-x86-x64-AllOS-ENU.exe";

        private const string APPGUID = "DD508370-31EB-4AC3-BE0D-58FBCBCD7BF9";

        public static bool isVirtualizationEnabled;

        /// <summary>
        /// Default of 5, kept only when the RetryCount setting is missing or does not parse as an
        /// integer.
        /// </summary>
        public static int retryCount = 5;

        /// <summary>
        /// Volatile because the pipe thread started in ArgsConfig polls this flag in a loop while
        /// other threads may change it.
        /// </summary>
        public static volatile bool isMSIRunning = false;
        /// <summary>
        /// Set by Main when a second launch finds the quiet-mode instance idle, just before
        /// ResumeServiceManager.StopDownloader is called.
        /// </summary>
        public static bool isMSINeedResume = false;

        public static SysInfo sysInfo;        

        public static string emulatorType = string.Empty;

        public static string silentMode = "InstallApp";
        public static string silentModeArg = string.Empty;

        /// <summary>
        /// Filled by Initialization through GetMsiUrl, and only when no installed product version
        /// is found.
        /// </summary>
        public static string msiUrl = string.Empty;

        public static string apkPackageName = string.Empty;

        /// <summary>
        /// Win32 call from kernel32; IsVirtualizationEnabled uses it on systems other than Windows
        /// 7.
        /// </summary>
        [DllImport("Kernel32")]
        static extern bool IsProcessorFeaturePresent(uint feature);

        /// <summary>
        /// Entry point, on an STA thread as Windows Forms requires. Any failure before the message
        /// loop logs and returns, so the process exits without showing MainForm.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {            
            XmlConfigurator.Configure();
            ConfigureLog4NetFilePathToCurrentUserAppdata("logs");

            log.InfoFormat("--------------- Downloader started v. {0} ---------------", Application.ProductVersion);

            // The Global prefix makes the mutex visible across sessions. It is created unowned;
            // ownership is only tried at WaitOne below.
            using (Mutex mutex = new Mutex(false, @"Global\" + APPGUID))
            {
                // Both handlers are attached before any work is done, so exceptions thrown during
                // startup are logged and reported too.
                Application.ThreadException += MainForm.UIThreadException;
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

                AppDomain currentDomain = AppDomain.CurrentDomain;
                currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                gameJsonUrl = ConfigurationManager.AppSettings["GameUrl"];
                emulatorType = ConfigurationManager.AppSettings["EmulatorType"].ToString();


                // Without a GameUrl setting there is nothing to download, so the process exits
                // before the single-instance check.
                if (string.IsNullOrEmpty(gameJsonUrl))
                {
                    log.Error("Game's json url is null, quit.");
                    Thread.Sleep(8000);
                    return;
                }

                // WaitOne(0) returns at once. False means another process holds the mutex, and
                // this launch asks it over the pipe what it is doing.
                if (!mutex.WaitOne(0, false))
                {
                    try
                    {
                        // Only a quiet-mode instance runs the pipe server, and it answers one
                        // client. If no server exists, Connect times out after 1.5 seconds and the
                        // TimeoutException branch ends this launch.
                        using (var client = new NamedPipeClientStream("stop-downloader-pipe"))
                        {
                            client.Connect(1500);
                            var result = client.ReadByte();
                            // A 1 means the other instance's MSI install is running. The server
                            // keeps writing 1 each second until the install ends. It then closes
                            // the pipe, ReadByte returns -1, the wait ends and startup continues.
                            if (result == 1)
                            {
                                MessageBox.Show("BelvoToLauncher currently is installing. Please wait!", "Message", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                                while (client.ReadByte() == 1)
                                    Thread.Sleep(1000);
                            }
                            else
                            {
                                // Any other answer, including end of stream, is treated as an idle
                                // quiet instance, which this launch asks to stop.
                                isMSINeedResume = true;

                                ResumeServiceManager.StopDownloader();
                            }
                        }
                    }
                    catch (TimeoutException)
                    {
                        log.Warn("Another instance already running!");
                        MessageBox.Show("Another instance already running!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    catch (Exception)
                    {
                        log.Warn("Another instance already running!");
                        MessageBox.Show("Another instance already running!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                // Makes any relative path resolve against the executable's folder instead of the
                // folder it was launched from.
                Directory.SetCurrentDirectory(Application.StartupPath);

                log.Debug("Current directory: " + Application.StartupPath);

                if (args.Length > 0)
                    ArgsConfig(args);

                // Built after ArgsConfig so that an overriding localAppDataPath argument decides
                // where the downloaded JSON is stored; the file name is the last segment of
                // GameUrl.
                jsonFile = Path.Combine(localAppDataPath, Path.GetFileName(gameJsonUrl));

                log.Debug("Path to json file: " + jsonFile);

                // Quiet mode skips the connectivity prompt because it cannot ask the user.
                // Interactive mode loops until a ping succeeds or the user picks Cancel.
                if (!isQuietMode)
                {
                    var pingSites = ConfigurationManager.AppSettings["PingServers"]?.Split(',');

                    while (!NetworkConnectionCheck(pingSites))
                    {
                        if (MessageBox.Show("Please enable your Internet connection.", "No network connection", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                        {
                            log.Info("No network connection. User has closed Downloader.");
                            return;
                        }
                    }
                }

                retryCount = int.TryParse(ConfigurationManager.AppSettings["RetryCount"], out var configuredRetryCount) ? configuredRetryCount : retryCount;

                silentMode = ConfigurationManager.AppSettings["SilentMode"];

                silentModeArg = ConfigurationManager.AppSettings["SilentModeArg"];

                // log4net global properties are attached to every later log event, so layouts can
                // print these ids.
                GlobalContext.Properties["emulatorId"] = Utility.Info.Hwid;
                GlobalContext.Properties["installationId"] = Utility.Info.InstallId;
                GlobalContext.Properties["version"] = Application.ProductVersion;
                GlobalContext.Properties["platform"] = "Windows";

                // Must come before Initialization, which passes apkPackageName and referrerUrl
                // from the JSON to ActionStatus.
                if (!TryReadApplicationData(gameJsonUrl, retryCount))
                {
                    log.Error(string.Format("Failed to read application data of: '{0}', quit.", gameJsonUrl));
                    return;
                }

                // Added only now, because apkPackageName is known only after the JSON has been
                // read.
                GlobalContext.Properties["apkPackageName"] = apkPackageName;

                if (!Initialization())
                {
                    // Initialization may already have copied resume files, so the resume service
                    // is stopped before exiting.
                    ResumeServiceManager.Stop();
                    log.Error("Initialization failed, quit.");
                    Thread.Sleep(8000);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Application.Run(new MainForm());

                // Runs once the message loop returns after MainForm closes.
                ActionStatus.Stop();
            }
        }


        /// <summary>
        /// Reports the failure through log4net and ActionStatus, and shows it in a dialog unless
        /// running quietly.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            log.Error("Current Domain unhandled exception.", (e.ExceptionObject as Exception));

            ActionStatus.SendStatus(Status.GeneralError);
            ActionStatus.SendException(e.ExceptionObject as Exception);

            if (!isQuietMode)
            {
                var exception = e.ExceptionObject as Exception;
                MessageBox.Show(string.Format("Exception: {0}. At: {1}.", exception.Message, exception.StackTrace), "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Arguments are positional: 0 may be /q for quiet mode, and 1 to 4 replace the temp,
        /// profile, desktop and local data paths. An empty entry keeps the current value, and the
        /// path overrides apply even without /q.
        /// </summary>
        private static void ArgsConfig(string[] args)
        {
            log.Info("Reading configuration arguments.");

            if (!string.IsNullOrEmpty(args[0]) && args[0] == "/q")
            {
                log.Info("Downloader work's in silent mode.");

                isQuietMode = true;

                // Background thread, so it never keeps the process alive after MainForm closes. It
                // serves a single connection and then disposes the pipe, so later launches time
                // out on Connect.
                new Thread(() =>
                {
                    using (NamedPipeServerStream pipeServer = new NamedPipeServerStream("stop-downloader-pipe"))
                    {
                        pipeServer.WaitForConnection();

                        try
                        {
                            // Sleeping before each write means the first 1 arrives about a second
                            // after connecting. The loop ends as soon as isMSIRunning turns false,
                            // and disposing the stream then closes the client's read.
                            if (isMSIRunning)
                            {
                                while (isMSIRunning)
                                {
                                    Thread.Sleep(1000);
                                    pipeServer.WriteByte(1);
                                }
                            }
                            else
                                pipeServer.WriteByte(0);
                        }
                        catch (IOException ex)
                        {
                            // Raised when the client disconnects while the server is writing.
                            log.Warn("The other instance has left the pipe.", ex);
                        }
                    }
                }) { IsBackground = true }.Start();
            }

            if (args.Length > 1 && !string.IsNullOrEmpty(args[1]))
            {
                log.Debug("localAppDataTempPath: " + args[1]);
                localAppDataTempPath = args[1];
            }

            if (args.Length > 2 && !string.IsNullOrEmpty(args[2]))
            {
                log.Debug("profileUserPath: " + args[2]);
                profileUserPath = args[2];
            }

            if (args.Length > 3 && !string.IsNullOrEmpty(args[3]))
            {
                log.Debug("desktopUserPath: " + args[3]);
                desktopUserPath = args[3];
            }

            if (args.Length > 4 && !string.IsNullOrEmpty(args[4]))
            {
                log.Debug("localAppDataPath: " + args[4]);
                localAppDataPath = args[4];
            }
        }

        /// <summary>
        /// Returns false only when no product is installed and no usable MSI URL can be resolved.
        /// Every other path logs its findings and returns true.
        /// </summary>
        private static bool Initialization()
        {
            log.Info("Initialization.");

            log.InfoFormat("RetryCount: {0}", retryCount);
            log.InfoFormat("SilentMode: {0}", silentMode);
            log.InfoFormat("SilentModeArg: {0}", silentModeArg);

            var version = MsiInterop.GetProductVersion(Program.ProductName);
            // MsiInterop returns the installed version for the product name; null or empty is read
            // as not installed.
            emulatorInstalled = !string.IsNullOrEmpty(version);

            log.InfoFormat("Emulator installed: {0}. Emulator version: {1}", emulatorInstalled, version);

            // Creates the local data folder if it is missing; an existing folder is left as is.
            if (!Directory.Exists(localAppDataPath))
            {
                Directory.CreateDirectory(localAppDataPath);
                log.Debug("Directory is created: " + localAppDataPath);
            }

            hwid = Utility.Info.Hwid;
            installId = Utility.Info.InstallId;

            sysInfo = new SysInfo(isQuietMode);

            // Windows 7 is detected by a case-insensitive match on the OS string from SysInfo.
            // That choice decides between the external tool and the processor query.
            isVirtualizationEnabled = IsVirtualizationEnabled(sysInfo.OS.ToLowerInvariant().Contains("windows 7"), is64OS, out virtualizationData);

            log.InfoFormat("Virtualization enabled: {0}", isVirtualizationEnabled);

            // All identifiers and flags gathered above are passed to Initialize before any system
            // info or status is sent.
            ActionStatus.Initialize(installId, Application.ProductVersion, referrerUrl, isVirtualizationEnabled, hwid, emulatorType, apkPackageName);
            // haxmData holds whatever IsHaxmInstalled last captured and is empty until it has run.
            ActionStatus.SendSysInfo(sysInfo, haxmData, virtualizationData, bandwidth);
            ActionStatus.SendStatus(Status.DownloaderInitialization);

            if (isQuietMode) ActionStatus.SendStatus(Status.DownloaderEnterSilentMode);

            if (!emulatorInstalled)
            {
                // Resume files are copied only in interactive mode.
                if (!isQuietMode)
                    ResumeServiceManager.CopyFiles();

                msiUrl = GetMsiUrl(InstallerUrl, is64OS, isQuietMode);

                log.Info(string.Format("MSI url: '{0}'.", msiUrl));

                if (string.IsNullOrEmpty(msiUrl))
                {
                    log.Error("MSI url is empty.");
                    return false;
                }
            }

            log.Info("Initialization complete.");

            return true;
        }


        #region Virtualization


        /// <summary>
        /// Returns true only on exit code 0 from the tool or a positive processor check. virtData
        /// receives a readable message for the report. When the tool is missing or an exception is
        /// thrown, the result is false and virtData may stay empty.
        /// </summary>
        public static bool IsVirtualizationEnabled(bool isWindows7, bool is64BitOS, out string virtData)
        {
            virtData = string.Empty;
            try
            {
                if (isWindows7)
                {
                    // The tool folder is chosen by OS bitness, giving sources\amd64 or
                    // sources\i386 under havdetectiontool beside the executable.
                    var architecture = (is64BitOS) ? "amd64" : "i386";

                    var exitCode = 0;
                    var havpath = "havdetectiontool\\sources\\" + architecture + "\\havtool.exe";
                    havpath = Path.Combine(Application.StartupPath, havpath);

                    if (System.IO.File.Exists(havpath))
                    {
                        using (Process p = new Process())
                        {
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.RedirectStandardOutput = true;
                            p.StartInfo.FileName = havpath;
                            p.StartInfo.Arguments = "/q";
                            p.StartInfo.CreateNoWindow = true;
                            p.Start();
                            p.WaitForExit();
                            exitCode = p.ExitCode;
                        }

                        // Each exit code maps to a message; a code outside this list leaves
                        // virtData empty while the method still returns false.
                        switch (exitCode)
                        {
                            case 0: virtData = "This computer is configured with hardware-assisted virtualization."; break;
                            case 1: virtData = "This computer does not have hardware-assisted virtualization."; break;
                            case 2: virtData = "Hardware-assisted virtualization is not enabled on this computer."; break;
                            case 3: virtData = "The configuration on this computer is not compatible with Windows Virtual PC."; break;
                            case -1: virtData = "Cannot run the hardware-assisted virtualization detection tool." + Environment.NewLine + "Error occurred while running the hardware-assisted virtualization detection tool."; break;
                            case -2: virtData = "Cannot run the hardware-assisted virtualization detection tool." + Environment.NewLine + "This tool will does not run on this operating system."; break;
                            case -3: virtData = "Cannot run the hardware-assisted virtualization detection tool." + Environment.NewLine + "This tool runs on computers that have a processor from Intel, AMD or VIA."; break;
                        }

                        return exitCode == 0;
                    }

                    log.Warn(string.Format("Can't find HAVTool file (virtualization is false): '{0}'.", havpath));
                }
                else
                {
                    // On systems other than Windows 7 the answer comes directly from the processor
                    // feature query, without the external tool.
                    if (IsProcessorFeaturePresent(21u))
                    {
                        virtData = "Virtualization is enabled in the firmware.";
                        return true;
                    }
                    else
                    {
                        virtData = "Virtualization is disabled in the firmware.";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to detect virtualization.", ex);
            }

            return false;
        }

        /// <summary>
        /// Runs haxm_check.exe and returns true only when its output splits into exactly two parts
        /// around the VT and NX markers and both parts trim to yes. For example, "VT support --
        /// yes" followed by "NX support -- yes" gives yes and yes, so the result is true. Any text
        /// before the first marker makes three parts, so the result is false.
        /// </summary>
        public static bool IsHaxmInstalled()
        {
            try
            {
                var output = string.Empty;
                using (Process p = new Process())
                {
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.FileName = Path.Combine(Application.StartupPath, "haxm_check.exe");
                    p.StartInfo.CreateNoWindow = true;
                    p.Start();
                    // Standard output is read to the end before WaitForExit, so a full output
                    // buffer cannot block the child while this thread waits.
                    output = p.StandardOutput.ReadToEnd();
                    haxmData = output.Trim();
                    p.WaitForExit();
                }

                string[] subParts = output.Split(new string[] { "VT support -- ", "NX support -- " }, StringSplitOptions.RemoveEmptyEntries);
                var isInstalled = subParts.Length == 2;

                for (var i = 0; i < subParts.Length; i++)
                {
                    isInstalled = isInstalled && (subParts[i].Trim() == "yes");
                }

                return isInstalled;
            }
            catch (Exception ex)
            {
                log.Error("Failed to detect VT/NX support.", ex);
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Fetches the installer JSON and picks downloadUrl on 64-bit systems or downloadUrlx86
        /// otherwise. The chosen URL must also answer a HEAD request through CheckUrl. Each failure
        /// logs, shows a dialog unless silent, and returns an empty string, which Initialization
        /// treats as fatal.
        /// </summary>
        private static string GetMsiUrl(string url, bool is64BitOS, bool isSilentMode)
        {
            log.Info("Getting MSI download url from: " + url);

            try
            {
                string downloadUrl;

                // The random q value makes each request URL differ, so a cache does not serve an
                // older copy.
                using (WebClient webClient = new WebClient())
                using (MemoryStream memory = new MemoryStream(webClient.DownloadData(string.Format("{0}?q={1}", url, new System.Random().Next().ToString()))))
                using (StreamReader sr = new StreamReader(memory))
                {
                    JObject jsonInfoObject = JObject.Parse(sr.ReadToEnd());
                    downloadUrl = is64BitOS ? (string)jsonInfoObject["downloadUrl"] : (string)jsonInfoObject["downloadUrlx86"];
                }

                if (string.IsNullOrEmpty(downloadUrl))
                {
                    log.Error("Url to .msi file is empty.");

                    if (!isSilentMode)
                        MessageBox.Show("Url to .msi file is empty.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return string.Empty;
                }

                if (!CheckUrl(downloadUrl))
                {
                    log.Error(string.Format("Url not well formatted or unreachable: '{0}'.", downloadUrl));

                    if (!isSilentMode)
                        MessageBox.Show(string.Format("'{0}' Url not well formatted or unreachable.", downloadUrl), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return string.Empty;
                }

                log.Info(string.Format("MSI download url: '{0}'.", downloadUrl));

                return downloadUrl;
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Can't get json on address: '{0}'.", url), ex);

                if (!isSilentMode)
                    MessageBox.Show(string.Format("Can't get json on address: {0}{1}Reason:{2}{3}", url, Environment.NewLine, Environment.NewLine, ex.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return string.Empty;
        }

        /// <summary>
        /// Interactive mode gives up after the first failed read, once the user closes the error
        /// dialog. Quiet mode retries every five seconds. With maxRetryCount 5, the counter goes
        /// from 0 to 6, which allows seven attempts before returning false.
        /// </summary>
        private static bool TryReadApplicationData(string jsonUrl, int maxRetryCount)
        {
            var retryCountLoop = 0;
            while (!ReadApplicationData(jsonUrl))
            {
                if (!isQuietMode && 
                    MessageBox.Show("Can't read application data from server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error) == DialogResult.OK)
                    return false;

                if (retryCountLoop > maxRetryCount)
                    return false;

                retryCountLoop += 1;

                Thread.Sleep(5000);
            }

            return true;
        }

        /// <summary>
        /// Downloads the JSON to jsonFile, with a random query value, then deserializes it from
        /// disk. apkPackageName and referrerUrl are copied into their fields only on success; any
        /// exception is logged and gives false.
        /// </summary>
        private static bool ReadApplicationData(string jsonUrl)
        {
            log.Info(string.Format("Reading application data from: {0}", jsonUrl));

            try
            {
                using (var webClient = new WebClient())
                    webClient.DownloadFile(new Uri(jsonUrl + "?q=" + (new System.Random()).Next().ToString()), jsonFile);

                if (System.IO.File.Exists(jsonFile))
                {
                    var jsonString = System.IO.File.ReadAllText(jsonFile);
                    applicationData = JsonConvert.DeserializeObject<ApplicationData>(jsonString);

                    apkPackageName = applicationData.ApkPackageName;

                    referrerUrl = applicationData.ReferrerUrl;

                    log.Info(string.Format("Data read from json: '{0}'", jsonString));

                    return true;
                }
                else
                    log.Error(string.Format("Can't find file: '{0}'", jsonFile));
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Failed to read application data from: '{0}'", jsonUrl), ex);
            }

            return false;
        }

        /// <summary>
        /// True only for a well-formed absolute URL whose HEAD request gets a response.
        /// HttpWebRequest throws WebException on error status codes, so those also give false.
        /// Exceptions of other types are not caught here; GetMsiUrl's catch handles them for its
        /// own call.
        /// </summary>
        public static bool CheckUrl(string url)
        {
            try
            {
                var uri = new Uri(url);
                if (uri.IsWellFormedOriginalString())
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "HEAD";
                    request.KeepAlive = false;

                    request.GetResponse().Dispose();

                    return true;
                }
                else
                    return false;
            }
            catch (UriFormatException)
            {
                return false;
            }
            catch (WebException)
            {
                return false;
            }
        }

        #region Connection Check

        /// <summary>
        /// A missing PingServers setting, an empty list or an empty first entry skips the check and
        /// reports connected. Otherwise any one responding site is enough.
        /// </summary>
        private static bool NetworkConnectionCheck(string[] siteAddresses)
        {
            log.Info("Initialization of network connection checking.");

            if (siteAddresses != null && siteAddresses.Length > 0 && !string.IsNullOrEmpty(siteAddresses[0]))
            {
                var siteConnection = new SiteConnectionChecker(siteAddresses);

                if (siteConnection.IsAnyResponse())
                {
                    log.Info("Connected to the Internet.");
                    return true;
                }

                log.Info("Possibly no the Internet connection.");

                return false;
            }

            log.Info("List of sites for ping is empty. Skip of checking of the Internet connection.");

            return true;
        }

        #endregion
    }
}
