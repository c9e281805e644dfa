/*
 * Moves each log4net file appender into the given folder under localAppDataPath, keeping its file
 * name.
 */
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;

namespace Downloader
{
    static partial class Program
    {
        private static void ConfigureLog4NetFilePathToCurrentUserAppdata(string folder)
        {
            foreach (var appender in LogManager.GetRepository().GetAppenders().OfType<FileAppender>())
            {
                appender.File = Path.Combine(localAppDataPath, folder, Path.GetFileName(appender.File));
                // ActivateOptions makes the new path take effect; setting File alone does not.
                appender.ActivateOptions();
            }
        }
    }
}
