/*
 * Looks up an installed product's version by its exact display name in the machine-wide uninstall
 * entries of the registry. It searches the 64-bit view before the 32-bit one and stops at the
 * first match.
 */
using Microsoft.Win32;

namespace Downloader.API
{
    static class MsiInterop
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Version of the installed product of that display name, empty when there is none
        /// </summary>
        public static string GetProductVersion(string productName)
        {
            // On a 64-bit system each view holds its own uninstall list, so both are searched. On
            // a 32-bit system both views open the same keys.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var uninstall = baseKey.OpenSubKey(UninstallKey))
                {
                    if (uninstall == null)
                        continue;

                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        using (var product = uninstall.OpenSubKey(name))
                        {
                            // The name comparison is ordinal and case-sensitive. A matching entry
                            // without a string DisplayVersion gives empty, the same as no match.
                            if (product != null && productName == product.GetValue("DisplayName") as string)
                                return product.GetValue("DisplayVersion") as string ?? string.Empty;
                        }
                    }
                }
            }

            return string.Empty;
        }
    }
}
