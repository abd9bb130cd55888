/*
 * Possible states of checking a mod for a newer version.
 */
namespace ModSettingsMenu.Update;

internal enum ModUpdateCheckStatus
{
    NotConfigured,
    Checking,
    UpToDate,
    UpdateAvailable,
    Failed
}
