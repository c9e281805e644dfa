/*
 * Reads the Windows product name from the registry. If the key or a string value is absent, it
 * falls back to the Environment.OSVersion text.
 */
using System;
using Microsoft.Win32;

namespace Downloader
{
    public class SysInfo
    {
        public string OS { get; private set; }

        public SysInfo(bool isQuietMode)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                OS = key?.GetValue("ProductName") as string ?? Environment.OSVersion.ToString();
            }
        }
    }
}
