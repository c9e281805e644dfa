/*
 * Runs installers one at a time on a background thread, fed by a static queue shared with callers
 * of Add. ExecuteInstallation's thread dequeues items under a lock, runs MSI packages through
 * MsiSetup and everything else as a process it waits on, and counts finished installs in a shared
 * counter. An MSI is counted only when its SetupComplete callback fires, so the thread keeps
 * polling until the counter equals the expected total and then raises AllFilesInstalledEvent.
 * Results go out through StartInstall and CompleteInstall events and ActionStatus statuses, and
 * IsMsiInstalled records whether the last MSI succeeded.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using log4net;
using System.Reflection;
using System.Linq;
using System.IO.Compression;
using CommonProgressing.ExternalMsi;
using Downloader.StatisticsMessaging;

namespace Downloader
{
    class InstallationQueue
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared between Add callers and the worker thread; every access locks on the queue
        /// itself.
        /// </summary>
        private static Queue<InstallData> installationQueue = new Queue<InstallData>();
        /// <summary>
        /// Number of finished items, incremented with Interlocked by both the worker thread and the
        /// MSI completion callback; the worker stops when it reaches the expected total.
        /// </summary>
        private static volatile int filesInstalled = 0;
        public static event EventHandler<EventArgs> AllFilesInstalledEvent;
        public static event EventHandler<EventArgs> StartInstall;
        public static event EventHandler<InstallCompleteEventargs> CompleteInstall;

        /// <summary>
        /// Starts true, so it stays true when no MSI is processed; it is set false on a start
        /// failure or any non-zero MSI exit code.
        /// </summary>
        public static bool IsMsiInstalled
        {
            get;
            private set;
        } = true;
        

        public static void Add(InstallData installData)
        {
            lock (installationQueue)
            {
                installationQueue.Enqueue(installData);
            }
            // Null-conditional access lets a null item be logged; a null item is still enqueued,
            // and the worker skips it without counting it.
            log.InfoFormat("Add process start info file: '{0}', arguments: '{1}' type of '{2}'", installData?.ProcessStartInfo?.FileName, installData?.ProcessStartInfo?.Arguments, installData?.FileType);
        }

        public static void ExecuteInstallation(int filesToInstall)
        {
            

            // The worker is a background thread, so it does not keep the process alive on exit.
            new Thread((e) =>
            {
                

                // CompareExchange with the same value and comparand changes nothing and acts as an
                // atomic read; the loop runs until the counter equals filesToInstall exactly,
                // re-checking the queue without pausing while it is empty.
                while (Interlocked.CompareExchange(ref filesInstalled, filesToInstall, filesToInstall) != filesToInstall)
                {
                    InstallData installData = null;
                    lock (installationQueue)
                    {
                        if (installationQueue.Count > 0)
                        {
                            installData = installationQueue.Dequeue();
                        }
                    }

                    if (installData != null)
                    {
                        var eventData = new InstallCompleteEventargs();
                        // The MSI branch does not count the item itself; MsiSetup_SetupComplete
                        // increments the counter when the setup reports back, so the loop keeps
                        // running meanwhile.
                        if (installData.FileType == InstallData.DownloadFileType.MSI)
                        {
                            try
                            {
                                string filePath = installData.ProcessStartInfo?.FileName;
                                log.Debug($"MSI file path: '{filePath}'.");

                                var msiSetup = new MsiSetup(filePath, installData.ProcessStartInfo?.Arguments, Program.isQuietMode);

                                msiSetup.SetupComplete += MsiSetup_SetupComplete;
                                Program.isMSIRunning = true;
                                StartInstall?.Invoke(filePath, null);
                                ActionStatus.SendStatus(Status.Start);
                            }
                            catch (Exception ex)
                            {
                                log.Error("Error during starting installation of MSI.", ex);
                                ActionStatus.SendException(new Exception($"Error during starting installation of MSI. {ex}"));
                                IsMsiInstalled = false;
                                // A failed start is counted here so the loop can still reach its
                                // total.
                                Interlocked.Increment(ref filesInstalled);
                            }

                        }
                        else
                        {
                            using (Process process = new Process() { StartInfo = installData.ProcessStartInfo })
                            {
                                var processStarted = false;
                                try
                                {
                                    log.InfoFormat("Start process: '{0}' with arguments: '{1}'", process.StartInfo.FileName, process.StartInfo.Arguments);
                                    // If Start throws, processStarted stays false; the item still
                                    // gets start and completion events and is counted, with exit
                                    // code -1.
                                    processStarted = process.Start();
                                }
                                catch (Exception ex)
                                {
                                    log.Error($"Starting of process: '{process.StartInfo.FileName}' with arguments: '{process.StartInfo.Arguments}' has error: {ex.Message}", ex);
                                    ActionStatus.SendException(new Exception($"Starting of process: '{process.StartInfo.FileName}' with arguments: '{process.StartInfo.Arguments}' has error: {ex.Message}"));
                                }

                                var filePath = process.StartInfo.FileName ?? string.Empty;

                                // Sender is the installer path, or an empty string when none is
                                // set.
                                StartInstall?.Invoke(filePath, null);

                                if(installData.FileType == InstallData.DownloadFileType.DotNet)
                                {
                                    eventData.FileType = InstallCompleteEventargs.DownloadFileType.DotNet;
                                    ActionStatus.SendStatus(Status.DownloaderDotNetStartInstallation);
                                }
                                
                                // Blocks this worker until the process exits, so the next item
                                // waits.
                                if (processStarted)
                                    process.WaitForExit();

                                var processExitCode = processStarted ? process.ExitCode : -1;

                                eventData.ExitCode = processExitCode;

                                CompleteInstall?.Invoke(filePath, eventData);

                                log.Info($"Process: '{process.StartInfo.FileName}' exited with code: {processExitCode}.");

                                if (installData.FileType == InstallData.DownloadFileType.DotNet)
                                {
                                    
                                    // For the DotNet type, 0 is success, 3010 is logged as success
                                    // needing a restart with no status sent, and any other code is
                                    // a failure.
                                    switch (processExitCode)
                                    {
                                        case 0:
                                            log.Info(".NET Framework installation is complete.");
                                            ActionStatus.SendStatus(Status.DownloaderDotNetCompleteInstallation);
                                            break;
                                        case 3010:
                                            log.Info("A restart is required to complete the installation of .NET Framework. This message indicates success.");
                                            break;
                                        default:
                                            
                                            // The yyyyMMdd part limits the match to setup logs
                                            // named with the current day, followed by any suffix
                                            // and .html.
                                            var failedSetupLogPattern = $"Microsoft .NET Framework 4.5.1 Setup_{DateTime.Now.ToString("yyyyMMdd")}_*.html";

                                            log.Error($".NET Framework installation is failed with code: {processExitCode}");

                                            // Quiet mode looks in the Windows temp folder,
                                            // otherwise in the current user's temp path.
                                            var di = Program.isQuietMode? 
                                                     new DirectoryInfo("C:\\Windows\\Temp")
                                                     : new DirectoryInfo(Path.GetTempPath());
                                            if (Directory.Exists(di.FullName))
                                            {
                                                // The most recently written matching log is
                                                // uploaded, if any exists.
                                                var firstFileFound = di.GetFiles(failedSetupLogPattern, SearchOption.TopDirectoryOnly)
                                                     .OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                                                if (firstFileFound != null)
                                                {
                                                    ActionStatus.SendFile(firstFileFound.FullName, StatisticsMessaging.FileMessage.UploadFileType.DotNetLog);
                                                }
                                            }

                                            ActionStatus.SendStatus(Status.DownloaderDotNetInstallationFailed);
                                            break;
                                    }
                                }
                                

                                // Every non-MSI item is counted here, whether or not its process
                                // started.
                                Interlocked.Increment(ref filesInstalled);
                            }
                        }
                        
                    }
                }
                // Sender and arguments are both null.
                AllFilesInstalledEvent?.Invoke(null, null);
            })
            { IsBackground = true}.Start();
        }

        private static void MsiSetup_SetupComplete(object sender, EventArgs e)
        {
            // A sender that is not an MsiSetup is ignored and not counted.
            var msiSetup = sender as MsiSetup;
            if (msiSetup != null)
            {
                var setupExitCode = msiSetup.ExitCode;
                var logFile = msiSetup.LogFile;
                switch (setupExitCode)
                {
                    // Each case clears Program.isMSIRunning and sets IsMsiInstalled; 0 is success.
                    case 0:
                        IsMsiInstalled = true;
                        Program.isMSIRunning = false;
                        log.Info("MSI installation complete.");
                        ActionStatus.SendStatus(Status.Completed);
                        break;
                    // 1602 is reported with the UserCancellation status.
                    case 1602:
                        IsMsiInstalled = false;
                        Program.isMSIRunning = false;
                        log.Error("MSI installation failed with 1602 code.");
                        ActionStatus.SendStatus(Status.UserCancellation);
                        break;

                    // 1633 sends an error status plus an exception carrying the logged text.
                    case 1633:
                        IsMsiInstalled = false;
                        Program.isMSIRunning = false;
                        log.Error("MSI installation failed with 1633 code. The platform being installed to is not supported by the installer.");
                        ActionStatus.SendStatus(Status.MSIInstallationError);
                        ActionStatus.SendException(new Exception("MSI installation failed with 1633 code. The platform being installed to is not supported by the installer."));
                        break;
                    default: // failed installation after MSI running

                        log.Info("MSI installation failed.");
                        IsMsiInstalled = false;
                        try
                        {
                            string logs = string.Empty;
                            // The MSI log is scanned for the 1925 privileges message; when found,
                            // an extra insufficient-permission status precedes the general error.
                            if (System.IO.File.Exists(logFile))
                            {
                                logs = System.IO.File.ReadAllText(logFile);
                                if (!string.IsNullOrEmpty(logs))
                                {
                                    if (logs.Contains("Error 1925. You do not have sufficient privileges"))
                                    {
                                        log.Error("MSI installation failed with 1925 code.");
                                        ActionStatus.SendStatus(Status.MsiInstallerInsufficientPermission);
                                    }
                                }
                            }
                            ActionStatus.SendStatus(Status.MSIInstallationError);
                            ActionStatus.SendException(new Exception("MSI is not installed correctly."));
                            // The log file is uploaded when it exists.
                            if (System.IO.File.Exists(logFile))
                            {
                                ActionStatus.SendFile(logFile, FileMessage.UploadFileType.MsiLog);
                            }
                        }
                        catch(Exception ex)
                        {
                            // Failures while reading or sending the log are reported instead of
                            // escaping the callback, so the counter below is still incremented.
                            log.Error("Exception during processing of the MSI installation error.", ex);
                            ActionStatus.SendException(new Exception("Exception during processing of the MSI installation error. " + ex));
                        }
                        
                        Program.isMSIRunning = false;
                        break;
                }
                // Completion is reported for every exit code, with the MSI file as sender.
                CompleteInstall?.Invoke(msiSetup.MsiFile,
                    new InstallCompleteEventargs() { ExitCode = setupExitCode, FileType = InstallCompleteEventargs.DownloadFileType.MSI });
                // This increment is what lets the worker loop count a started MSI as done.
                Interlocked.Increment(ref filesInstalled);
            }
        }
    }
}
