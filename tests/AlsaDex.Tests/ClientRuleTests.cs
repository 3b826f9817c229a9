/*
 * Checks edge rules with the same ClientTest helpers: how poll failures show in the status item
 * and tray text, how the saved seen ids are reloaded and trimmed to the newest 250, and how the
 * settings file is read or replaced when it cannot be parsed.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace AlsaDex.Tests;

/// <summary>
/// The rules those tests rest on, where they don't reach them.
/// </summary>
public sealed class ClientRuleTests : ClientTest
{
    [Fact]
    public void PollFailuresShowTheirStatus()
    {
        Build();
        Call("PollNotificationsSafelyAsync", false);
        Assert.Equal("🟡 در انتظار ورود به حساب کاربری در برنامه", StatusText);
        Assert.Equal("سهند v2.25.0 • نیاز به ورود", TrayIcon.Text);

        Form.Show();
        PumpUntil(() => Field<bool>("_baselineSeeded"));
        WriteNotificationsText("{ not json");
        Call("PollNotificationsSafelyAsync", false);
        Assert.Equal("🟡 عدم دسترسی موقت به سرور (500)", StatusText);

        WriteNotificationsText("{\"chatUnreadCount\":\"two\",\"items\":[]}");
        Call("PollNotificationsSafelyAsync", false);
        Assert.Equal("🟡 در حال تلاش مجدد برای اتصال به سرور...", StatusText);
    }

    [Fact]
    public void SeenIdsAreReloadedAndTheLast250Kept()
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(SeenIdsPath, JsonSerializer.Serialize(Enumerable.Range(0, 300).Select(i => "s" + i)));
        WriteNotifications(0, 0, ("S299", "/a", false, 0));
        Start();

        Assert.Empty(Balloons);
        // Of 300 ids, s0 to s299, the last 250 are kept in order: s50 to s299.
        Assert.Equal(Enumerable.Range(50, 250).Select(i => "s" + i), SavedSeenIds);
    }

    [Fact]
    public void SettingsAreLoadedAndAnUnreadableFileStartsOver()
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(SettingsPath, "{\"NotificationsEnabled\":false,\"AutoStartEnabled\":false,\"AutoStartInitialized\":true}");
        Build();
        Assert.False(NotificationsToggle.Checked);
        Assert.False(MenuItem("🚀").Checked);
        Assert.Null(RunRegistryValue);
        Form.Dispose();

        File.WriteAllText(SettingsPath, "not json");
        // An unparsable file starts over from defaults, so auto-start is written again and marked
        // initialized.
        Build();
        Assert.True(NotificationsToggle.Checked);
        Assert.NotNull(RunRegistryValue);
        Assert.Contains("\"AutoStartInitialized\": true", SettingsJson);
    }
}
