/*
 * Returns folders of the user running the process, taken from Environment.GetFolderPath, plus one
 * path built from them.
 */
using System;
using System.IO;

namespace Downloader.Helpers
{
    static class UsersPathUtility
    {
        public static string GetLoggedUserLocalApplicationDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        /// <summary>
        /// This is a Temp folder inside local application data, not the system temp folder, and
        /// this method does not create it.
        /// </summary>
        public static string GetLoggedUserLocalApplicationDataTempPath()
        {
            return Path.Combine(GetLoggedUserLocalApplicationDataPath(), "Temp");
        }

        public static string GetLoggedUserProfilePath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        public static string GetLoggedUserDesktopPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }
    }
}
