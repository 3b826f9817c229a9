using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Xunit;

namespace AlsaDex.Tests;

/// <summary>
/// One test for each thing the client does, driven through its tray, window and browser.
/// </summary>
public sealed class ClientJobTests : ClientTest
{
    [Fact]
    public void StartOpensThePortalInTheWindowWithTrayAndPolling()
    {
        // Three unread chats and one actionable ticket; the chat count of 3 is expected on the 💬
        // item.
        WriteNotifications(3, 1);
        Start();

        Assert.EndsWith("(v2.25.0)", Form.Text);
        Assert.Equal(RightToLeft.Yes, Form.RightToLeft);
        Assert.True(Form.Visible);
        Assert.Equal("https://pridatro.example/pwa-start", Browser.Source!.AbsoluteUri);
        Assert.True(TrayIcon.Visible);
        // Items.Count counts every entry of the tray menu, separators included, so adding or
        // removing any entry changes the expected 21.
        Assert.Equal(21, TrayIcon.ContextMenuStrip.Items.Count);
        Assert.True(Field<System.Windows.Forms.Timer>("_pollTimer").Enabled);
        Assert.Contains("(3 ", MenuItem("💬").Text);
        Assert.Empty(Dialogs);
    }

    [Fact]
    public void HiddenStartShowsOnlyTheTrayIcon()
    {
        Start(startMinimized: true);
        // Pumping for a while makes sure the window does not appear late, after the first check.
        Pump(300);

        Assert.False(Form.Visible);
        Assert.True(TrayIcon.Visible);
        Assert.Empty(Dialogs);
        Assert.Empty(Balloons);
    }

    [Fact]
    public void ShowEventBringsTheRunningClientForward()
    {
        Start(startMinimized: true);

        // The test's own named event stands in for Program's, and setting it is what a second
        // launch does.
        ShowEvent.Set();
        PumpUntil(() => Form.Visible);

        Assert.Equal(FormWindowState.Normal, Form.WindowState);
        Assert.Equal(1.0, Form.Opacity);
    }

    [Fact]
    public void PortalBrowserMarksItsUserAgentAndRoutesNewWindows()
    {
        Start();
        // Exactly one match, so the marker must be in the user agent once, not added twice.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(Browser.Settings.UserAgent, "PridatroNativeDesktop/2.25"));

        // A portal link opens in the window itself.
        Assert.True(Browser.RequestNewWindow("https://pridatro.example/staff/tasks"));
        Assert.Equal("https://pridatro.example/staff/tasks", Browser.Source!.AbsoluteUri);
        // A link to another host goes to the system browser, which the ExpectBrowserFor script
        // records.
        ExpectBrowserFor("https://elsewhere.example/page");
        Assert.True(Browser.RequestNewWindow("https://elsewhere.example/page"));
        PumpUntil(() => OpenedUrls.Length == 1);
        Assert.Equal("https://elsewhere.example/page", OpenedUrls[0]);
        // A host that only begins with the portal's name still counts as another host.
        ExpectBrowserFor("https://pridatro.example.elsewhere.example/page");
        Assert.True(Browser.RequestNewWindow("https://pridatro.example.elsewhere.example/page"));
        PumpUntil(() => OpenedUrls.Length == 2);
        Assert.Equal("https://pridatro.example.elsewhere.example/page", OpenedUrls[1]);
        // A mailto link is left unhandled and the window stays on the last portal page.
        Assert.False(Browser.RequestNewWindow("mailto:someone@pridatro.example"));
        Assert.Equal("https://pridatro.example/staff/tasks", Browser.Source!.AbsoluteUri);
    }

    [Fact]
    public void PermissionsAreGrantedOnlyToThePortalForMediaAndNotifications()
    {
        Start();

        foreach (var kind in new[] { CoreWebView2PermissionKind.Microphone, CoreWebView2PermissionKind.Camera, CoreWebView2PermissionKind.Notifications })
            Assert.Equal(CoreWebView2PermissionState.Allow, Browser.RequestPermission("https://pridatro.example/admin/chat", kind));
        // Geolocation is left at Default even for the portal.
        Assert.Equal(CoreWebView2PermissionState.Default, Browser.RequestPermission("https://pridatro.example/admin/chat", CoreWebView2PermissionKind.Geolocation));
        // A host that merely begins with the portal's name gets nothing, not even camera.
        Assert.Equal(CoreWebView2PermissionState.Default, Browser.RequestPermission("https://pridatro.example.evil.example/", CoreWebView2PermissionKind.Camera));
    }

    [Fact]
    public void FirstPollSeedsSeenIdsThenShowsAtMostTwoBalloons()
    {
        // Five items: one read, "old" unread from 60 minutes ago, and three unread from 1 to 3
        // minutes ago, so unread is 4; with 2 chats the tray text shows 6, and only new1 and new2
        // become balloons.
        WriteNotifications(2, 1,
            ("read", "/a", true, 1), ("old", "/b", false, 60), ("new1", "/c", false, 1), ("new2", "/staff/tickets/7", false, 2), ("new3", "/e", false, 3));
        Start();

        Assert.Equal("🔔 4 اعلان • 2 چت • 1 تیکت", StatusText);
        Assert.Equal("سهند • 6 اعلان / 1 تیکت", TrayIcon.Text);
        Assert.Contains("(1 منتظر اقدام)", MenuItem("🎫").Text);
        Assert.Contains("(4 نخوانده)", MenuItem("📢").Text);
        Assert.Equal(new[] { "title new1\nmessage new1", "title new2\nmessage new2" }, Balloons);
        // The last balloon's link is kept for a click on it.
        Assert.Equal("/staff/tickets/7", Field<string>("_pendingBalloonUrl"));
        // Every id, read or not, is saved as seen by the first poll.
        Assert.Equal(new[] { "read", "old", "new1", "new2", "new3" }, SavedSeenIds);

        // After resume from sleep the client polls at once.
        WriteNotifications(7, 1, ("new4", "/f", false, 0));
        // The handler returns without a task, so Call cannot wait for the poll it starts; pumping
        // until a third balloon does.
        Call("OnPowerModeChanged", null!, new PowerModeChangedEventArgs(PowerModes.Resume));
        PumpUntil(() => Balloons.Count == 3);
        Assert.Contains("(7 پیام جدید)", MenuItem("💬").Text);
    }

    [Fact]
    public void BalloonAndIconClicksRestoreTheWindow()
    {
        WriteNotifications(0, 0, ("n1", "/staff/tickets/7", false, 0));
        Start();
        // The window is hidden first so that the restore can be seen.
        MenuItem("📌").PerformClick();

        // Clicking the balloon opens its pending link under the portal host.
        RaiseTrayEvent("OnBalloonTipClicked");
        Assert.True(Form.Visible);
        Assert.Equal("https://pridatro.example/staff/tickets/7", Browser.Source!.AbsoluteUri);

        WriteNotifications(0, 0, ("n2", "https://elsewhere.example/x", false, 0));
        // The poll returns a task, so Call pumps until it ends before the click.
        Call("PollNotificationsSafelyAsync", false);
        RaiseTrayEvent("OnBalloonTipClicked");
        // A link to another host is not opened in the window; the click shows /admin instead.
        Assert.Equal("https://pridatro.example/admin", Browser.Source!.AbsoluteUri);

        MenuItem("📌").PerformClick();
        RaiseTrayEvent("OnDoubleClick");
        Assert.True(Form.Visible);
        MenuItem("📌").PerformClick();
        // The status item also shows the window, and it keeps the page as it was.
        Field<ToolStripMenuItem>("_trayStatusItem").PerformClick();
        Assert.True(Form.Visible);
        Assert.Equal("https://pridatro.example/admin", Browser.Source!.AbsoluteUri);
    }

    [Fact]
    public void TrayItemsOpenTheirPages()
    {
        Start();
        // Each tray icon and the portal path it should open.
        var pages = new[] { ("🏠", "/pwa-start"), ("💬", "/admin/chat"), ("📋", "/staff/tasks"), ("✅", "/staff/todos"), ("🎫", "/staff/tickets"), ("🕒", "/staff/dailyreports"), ("📢", "/announcements"), ("👤", "/admin/profile") };
        foreach (var (icon, path) in pages)
        {
            // Hiding before each click proves that the item itself shows the window.
            MenuItem("📌").PerformClick();
            MenuItem(icon).PerformClick();
            Assert.True(Form.Visible);
            Assert.Equal("https://pridatro.example" + path, Browser.Source!.AbsoluteUri);
        }
    }

    [Fact]
    public void ReloadFetchesTheCurrentPageAgain()
    {
        Start();
        MenuItem("👤").PerformClick();
        var loads = 0;
        // Attached right after the click, this still sees that load, since the stub raises the
        // event only after awaiting the fetch.
        Browser.NavigationCompleted += (_, _) => loads++;
        PumpUntil(() => loads == 1);

        MenuItem("🔄").PerformClick();
        PumpUntil(() => loads == 2);
        Assert.Equal("https://pridatro.example/admin/profile", Browser.Source!.AbsoluteUri);
    }

    [Fact]
    public void LiveNotificationsToggleStopsAndForcesBalloons()
    {
        WriteNotifications(0, 0, ("u1", "/a", false, 0));
        Start();
        // One unread item on the first poll gives one balloon.
        Assert.Single(Balloons);

        // Turning notifications off is saved at once; a later poll still updates the counts but
        // shows no balloon and does not mark u2 as seen.
        NotificationsToggle.PerformClick();
        Assert.Contains("(غیرفعال)", NotificationsToggle.Text);
        Assert.Contains("\"NotificationsEnabled\": false", SettingsJson);
        WriteNotifications(4, 0, ("u1", "/a", false, 0), ("u2", "/b", false, 0), ("u3", "/c", false, 0));
        Call("PollNotificationsSafelyAsync", false);
        Assert.Contains("(4 پیام جدید)", MenuItem("💬").Text);
        Assert.Single(Balloons);
        Assert.DoesNotContain("u2", SeenIds);

        // Turning on shows its own balloon, then a forced poll shows unread items again, two at most.
        NotificationsToggle.PerformClick();
        // Four balloons in all: the one from start, the one for turning on, then u1 and u2 from
        // the forced poll, with u1 shown again and u3 left out.
        PumpUntil(() => Balloons.Count == 4);
        Assert.Contains("(فعال)", NotificationsToggle.Text);
        Assert.Contains("\"NotificationsEnabled\": true", SettingsJson);
        Assert.Equal(new[] { "title u1\nmessage u1", "title u2\nmessage u2" }, Balloons.Skip(2));
        Pump(300);
        // The extra pumping shows that no further balloon follows.
        Assert.Equal(4, Balloons.Count);
    }

    [Fact]
    public void AutoStartIsWrittenOnFirstRunAndFollowsTheToggle()
    {
        Build();
        // The quoted assembly path followed by --minimized, the flag Program reads for a start in
        // the tray.
        var expected = "\"" + typeof(MainPortalForm).Assembly.Location + "\" --minimized";
        Assert.Equal(expected, RunRegistryValue);
        Assert.True(MenuItem("🚀").Checked);

        MenuItem("🚀").PerformClick();
        Assert.Null(RunRegistryValue);
        Assert.Contains("\"AutoStartEnabled\": false", SettingsJson);
        // Disposing the form lets a second Build run against the same data folder and registry
        // value.
        Form.Dispose();

        // A later run keeps the user's choice; turning it on again rewrites the value.
        Build();
        // The saved settings mark auto-start as initialized, so this run does not write the value
        // again.
        Assert.Null(RunRegistryValue);
        Assert.False(MenuItem("🚀").Checked);
        MenuItem("🚀").PerformClick();
        Assert.Equal(expected, RunRegistryValue);
        Assert.Empty(Dialogs);
    }

    [Fact]
    public void ConnectionSelfTestReportsHealthAndAutoStartThenPolls()
    {
        Start();
        // Written after Start, so n1 is new to the client when the self-test polls.
        WriteNotifications(0, 0, ("n1", "/a", false, 0));

        MenuItem("🧪").PerformClick();
        PumpUntil(() => Balloons.Count == 2);
        Assert.Contains("اتصال به سرور برقرار است (آنلاین)", Balloons[0]);
        Assert.Contains("اجرای خودکار ویندوز: فعال ✓", Balloons[0]);
        Assert.Equal("title n1\nmessage n1", Balloons[1]);
    }

    [Fact]
    public void DesktopShortcutWithoutWScriptShellShowsTheWarning()
    {
        Start();

        MenuItem("🖥️").PerformClick();
        PumpUntil(() => Dialogs.Count == 1);
        // The shortcut fails in this test setup, and the client reports it in a message box.
        Assert.StartsWith("ایجاد میانبر دسکتاپ با خطا مواجه شد: ", Dialogs[0]);
    }

    [Fact]
    public void HideAndCloseKeepTheClientInTheTray()
    {
        Start();

        MenuItem("📌").PerformClick();
        Assert.False(Form.Visible);
        Assert.Empty(Balloons);

        Field<ToolStripMenuItem>("_trayStatusItem").PerformClick();
        Form.Close();
        Assert.False(Form.IsDisposed);
        Assert.False(Form.Visible);
        // Closing hides the window instead of disposing it and shows one balloon; a second close
        // adds none.
        Assert.Single(Balloons);
        Field<ToolStripMenuItem>("_trayStatusItem").PerformClick();
        Form.Close();
        Assert.False(Form.Visible);
        Assert.Single(Balloons);
    }

    [Fact]
    public void AutomaticUpdateCheckPromptsOncePerRun()
    {
        WriteVersion("2.26.0");
        Start();
        PumpUntil(() => Dialogs.Count == 1);
        // The automatic check at start prompts for the newer version; the answer is No, so nothing
        // is opened.
        Assert.Contains("(2.26.0)", Dialogs[0]);

        // A second automatic check in the same run shows no dialog.
        Call("CheckClientUpdateAsync", false);
        Pump(300);
        Assert.Single(Dialogs);
        Assert.Empty(OpenedUrls);
    }

    [Fact]
    public void ManualUpdateCheckAnswersForEachVersion()
    {
        WriteVersion("2.26.0");
        // Set up before Start because the automatic check at start already opens the download link
        // when answered Yes.
        ExpectBrowserFor("https://pridatro.example/apps/AlsaDex-2.26.0.exe");
        Start(answer: DialogResult.Yes);
        PumpUntil(() => OpenedUrls.Length == 1);
        Assert.Equal("https://pridatro.example/apps/AlsaDex-2.26.0.exe", OpenedUrls[0]);

        MenuItem("🆕").PerformClick();
        // A manual check prompts again even after the automatic one, and answering Yes opens the
        // link a second time.
        PumpUntil(() => Dialogs.Count == 2 && OpenedUrls.Length == 2);
        // An equal, older, shorter or non-numeric version all count as up to date; removing the
        // dialog keeps its index at 2 for the next round.
        foreach (var version in new[] { "2.25.0", "2.24.9", "2.25", "latest" })
        {
            WriteVersion(version);
            MenuItem("🆕").PerformClick();
            PumpUntil(() => Dialogs.Count == 3);
            Assert.Equal("نسخه فعلی شما (2.25.0) کاملاً به‌روز است.", Dialogs[2]);
            Dialogs.RemoveAt(2);
        }
        WriteVersionText("{ not json");
        MenuItem("🆕").PerformClick();
        PumpUntil(() => Dialogs.Count == 3);
        // An unreadable version file gives an error dialog.
        Assert.StartsWith("امکان بررسی نسخه جدید فراهم نشد: ", Dialogs[2]);
    }

    [Fact]
    public void ExitClosesForGood()
    {
        Start();

        MenuItem("❌").PerformClick();
        Assert.True(Form.IsDisposed);
        Assert.False(TrayIcon.Visible);
        // Exit disposes the form, hides the tray icon and cancels the shutdown token.
        Assert.True(Field<System.Threading.CancellationTokenSource>("_shutdownCts").IsCancellationRequested);
    }
}
