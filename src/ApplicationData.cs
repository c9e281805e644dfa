/*
 * Holds an APK package name and a referrer URL, both settable.
 */
namespace Downloader
{
    public class ApplicationData
    {
        public string ApkPackageName { get; set; }

        public string ReferrerUrl { get; set; }
    }
}
