using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Downloader.Utility
{
    static class Info
    {
        /// <summary>
        /// Id of this machine, the same on every run
        /// </summary>
        public static string Hwid
        {
            get
            {
                var machine = string.Join("|", Environment.MachineName, Environment.ProcessorCount, Environment.OSVersion.Platform, Environment.Is64BitOperatingSystem);
                using (var md5 = MD5.Create())
                    return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(machine))).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Id made on the first run of this installation and kept in its local application data
        /// </summary>
        public static string InstallId
        {
            get
            {
                var idFile = Path.Combine(Program.localAppDataPath, "installId");
                if (!System.IO.File.Exists(idFile))
                {
                    Directory.CreateDirectory(Program.localAppDataPath);
                    System.IO.File.WriteAllText(idFile, Guid.NewGuid().ToString());
                }
                return System.IO.File.ReadAllText(idFile).Trim();
            }
        }
    }
}
