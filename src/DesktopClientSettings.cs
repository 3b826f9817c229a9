namespace AlsaDex;

/// <summary>
/// The client's own choices, kept in desktop_settings.json in the per-user data folder.
/// </summary>
internal sealed class DesktopClientSettings
{
    public bool NotificationsEnabled { get; set; } = true;
    public bool AutoStartEnabled { get; set; }
    /// <summary>
    /// Set once auto-start has been turned on by the first run or chosen by the user.
    /// </summary>
    public bool AutoStartInitialized { get; set; }
}
