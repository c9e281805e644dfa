/*
 * Statuses sent to statistics; SendStatus sends each one by name, so renaming a member changes
 * what the server receives.
 */
namespace Downloader.StatisticsMessaging
{
    enum Status
    {
        GeneralError,
        DownloaderInitialization,
        DownloaderEnterSilentMode,
        Start,
        Completed,
        UserCancellation,
        MSIInstallationError,
        MsiInstallerInsufficientPermission,
        DownloaderDotNetStartInstallation,
        DownloaderDotNetCompleteInstallation,
        DownloaderDotNetInstallationFailed
    }
}
