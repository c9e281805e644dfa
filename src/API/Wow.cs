/*
 * Tells whether the operating system is 64-bit, as Environment reports it.
 */
using System;

namespace Downloader.API
{
    static class Wow
    {
        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }
    }
}
