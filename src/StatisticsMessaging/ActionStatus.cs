/*
 * Queues statistics messages and posts them as JSON, one at a time and in order, from a single
 * background thread. Each Send method tags its payload with a kind and enqueues it. The thread
 * adds the shared fields from Initialize when it dequeues a message. Nothing is posted until
 * Initialize starts the thread, and Stop drains the queue before returning.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using log4net;
using Newtonsoft.Json.Linq;

namespace Downloader.StatisticsMessaging
{
    /// <summary>
    /// Sends statuses, exceptions, system info and files to the statistics server from one background thread
    /// </summary>
    static class ActionStatus
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string StatisticsUrl = ConfigurationManager.AppSettings["StatisticsUrl"];

        /// <summary>
        /// The queue is also the lock and the monitor that wakes the sender; common, sender and
        /// stopping are changed only while holding it.
        /// </summary>
        private static readonly Queue<JObject> messages = new Queue<JObject>();
        private static JObject common = new JObject();
        private static Thread sender;
        private static bool stopping;

        public static void Initialize(string installId, string version, string referrerUrl, bool isVirtualizationEnabled, string hwid, string emulatorType, string apkPackageName)
        {
            lock (messages)
            {
                common = JObject.FromObject(new { installId, version, referrerUrl, isVirtualizationEnabled, hwid, emulatorType, apkPackageName });
                stopping = false;
                // A thread that has returned after Stop is replaced, so calling Initialize after
                // Stop resumes sending.
                if (sender == null || !sender.IsAlive)
                {
                    sender = new Thread(SendQueued) { IsBackground = true };
                    sender.Start();
                }
            }
        }

        public static void SendStatus(Status status)
        {
            Enqueue("Status", JObject.FromObject(new { status = status.ToString() }));
        }

        public static void SendException(Exception exception)
        {
            Enqueue("Exception", JObject.FromObject(new { exceptionType = exception?.GetType().FullName, exception?.Message, exception?.StackTrace }));
        }

        public static void SendSysInfo(SysInfo sysInfo, string haxmData, string virtualizationData, string bandwidth)
        {
            Enqueue("SysInfo", JObject.FromObject(new { os = sysInfo.OS, haxmData, virtualizationData, bandwidth }));
        }

        public static void SendFile(string path, FileMessage.UploadFileType fileType)
        {
            // The file is read on the caller's thread, so a missing or unreadable file throws here
            // and nothing is queued.
            Enqueue("File", JObject.FromObject(new FileMessage { FileName = Path.GetFileName(path), Content = System.IO.File.ReadAllText(path), FileType = fileType }));
        }

        /// <summary>
        /// Posts what is still queued, then ends the sending thread
        /// </summary>
        public static void Stop()
        {
            lock (messages)
            {
                stopping = true;
                Monitor.Pulse(messages);
            }
            // If no thread was ever started, Join is skipped and Stop returns at once, leaving
            // queued messages unsent.
            sender?.Join();
        }

        private static void Enqueue(string kind, JObject message)
        {
            // kind goes first in the JSON; the sender also logs it when a post fails.
            message.AddFirst(new JProperty("kind", kind));
            lock (messages)
            {
                messages.Enqueue(message);
                Monitor.Pulse(messages);
            }
        }

        private static void SendQueued()
        {
            while (true)
            {
                JObject message;
                lock (messages)
                {
                    // The thread returns only when the queue is empty and stopping is set, so
                    // everything queued before Stop is still posted.
                    while (messages.Count == 0)
                    {
                        if (stopping)
                            return;
                        Monitor.Wait(messages);
                    }
                    message = messages.Dequeue();
                    // Shared fields are merged at send time, so a message queued before Initialize
                    // still carries them.
                    message.Merge(common);
                }

                // Posting happens outside the lock, so callers are not blocked by network calls; a
                // failed post is logged and its message dropped.
                try
                {
                    using (var client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/json";
                        client.UploadString(StatisticsUrl, message.ToString(Newtonsoft.Json.Formatting.None));
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Failed to send statistics message: " + message["kind"], ex);
                }
            }
        }
    }
}
