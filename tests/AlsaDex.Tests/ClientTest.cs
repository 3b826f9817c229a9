using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlsaDex.Tests;

/// <summary>
/// Builds the client as Program does, against the portal stand-in fed this test's own data files,
/// with its settings and seen ids in a folder of the test's own, and drives it as its user does.
/// </summary>
public abstract class ClientTest : IDisposable
{
    protected const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The same name is the client's data folder under XDG_DATA_HOME, as DataDir shows.
    /// </summary>
    protected const string RunValue = "PridatroGarnobexDesktop";
    protected static readonly string Root = Path.Combine(Path.GetTempPath(), "alsadex-tests");
    protected static readonly string OpenedUrlsFile = Path.Combine(Root, "opened-urls.txt");
    private static readonly string NotificationsFile = Path.Combine(Root, "notifications.json");
    private static readonly string VersionFile = Path.Combine(Root, "client-version.json");
    /// <summary>
    /// Static, so one portal serves every test of the process.
    /// </summary>
    private static Process? _portal;

    protected readonly string DataDir;
    protected readonly List<string> Balloons = new();
    protected readonly List<string> Dialogs = new();
    private protected MainPortalForm Form = null!;
    protected EventWaitHandle ShowEvent = null!;

    protected ClientTest()
    {
        StartPortalOnce();
        // A new folder per test, so no settings or seen ids carry over; DataDir expects the
        // client's data folder to resolve under XDG_DATA_HOME.
        var home = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        DataDir = Path.Combine(home, RunValue);
        // CreateSubKey makes sure the key exists, and passing false lets DeleteValue do nothing
        // when the value is missing.
        Registry.CurrentUser.CreateSubKey(RunKey)!.DeleteValue(RunValue, false);
        // Emptied so that OpenedUrls lists only this test's launches.
        File.WriteAllText(OpenedUrlsFile, string.Empty);
        WriteNotifications(0, 0);
        WriteVersion("2.25.0");
    }

    private static void StartPortalOnce()
    {
        if (_portal is not null) return;
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Root);
        // The working directory is Root, where ExpectBrowserFor puts the scripts that URL launches
        // run.
        Directory.SetCurrentDirectory(Root);

        var repo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(repo.FullName, "stubs", "Portal"))) repo = repo.Parent!;
        // The shell ends the portal stand-in once this test process has gone.
        var portalDll = Path.Combine(repo.FullName, "stubs/Portal/bin/Debug/net10.0/Portal.dll");
        // The dotnet process runs in the background with its output in portal.log; the loop runs
        // while both this process and the portal are alive, since kill -0 fails if either is gone,
        // and then the portal is killed.
        var watch = $"dotnet '{portalDll}' > '{Root}/portal.log' 2>&1 & while kill -0 {Process.GetCurrentProcess().Id} $! 2>/dev/null; do sleep 1; done; kill $!";
        var start = new ProcessStartInfo("/bin/sh") { Arguments = $"-c \"{watch}\"", UseShellExecute = false };
        start.EnvironmentVariables["PORTAL_NOTIFICATIONS_FILE"] = NotificationsFile;
        start.EnvironmentVariables["PORTAL_VERSION_FILE"] = VersionFile;
        _portal = Process.Start(start)!;
        using var http = new HttpClient();
        // At most 150 tries 200 ms apart, about 30 seconds, and stopping early if the shell has
        // exited; a failed connection surfaces as an AggregateException from Result.
        for (var i = 0; i < 150 && !_portal.HasExited; i++)
        {
            try { if (http.GetAsync("https://pridatro.example/health").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
            Thread.Sleep(200);
        }
        // _portal is already set at this point, so later tests in the run skip the start.
        throw new InvalidOperationException("The portal stand-in did not start on https://pridatro.example (see README: stubs/Portal/setup.sh).");
    }

    /// <summary>
    /// Items are (id, linkUrl, isRead, minutes ago).
    /// </summary>
    protected static void WriteNotifications(int chat, int tickets, params (string Id, string Link, bool Read, int MinutesAgo)[] items) =>
        File.WriteAllText(NotificationsFile, System.Text.Json.JsonSerializer.Serialize(new
        {
            chatUnreadCount = chat,
            ticketActionableCount = tickets,
            items = items.Select(i => new { id = i.Id, title = "title " + i.Id, message = "message " + i.Id, linkUrl = i.Link, isRead = i.Read, createdAtUtc = DateTime.UtcNow.AddMinutes(-i.MinutesAgo).ToString("o") }),
        }));

    /// <summary>
    /// Mono 6.8 never hands a URL to xdg-open (its shell-execute gives up once it has found it), so
    /// Process.Start of a URL runs the file at that path under the working directory, where there is
    /// one: the test puts a script there that records the URL it stands for.
    /// </summary>
    protected static void ExpectBrowserFor(string url)
    {
        // The URL becomes a path relative to Root, so its slashes become folders.
        var script = Path.Combine(Root, url);
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        // Each run of the script appends one line holding its URL.
        File.WriteAllText(script, $"#!/bin/sh\necho '{url}' >> '{OpenedUrlsFile}'\n");
        // Waiting for chmod means the script can be run before the client gets to it.
        Process.Start("chmod", $"+x \"{script}\"")!.WaitForExit();
    }

    protected static void WriteNotificationsText(string json) => File.WriteAllText(NotificationsFile, json);

    protected static void WriteVersion(string versionName) =>
        File.WriteAllText(VersionFile, $"{{\"windows\":{{\"versionName\":\"{versionName}\",\"downloadUrl\":\"https://pridatro.example/apps/AlsaDex-{versionName}.exe\"}}}}");

    protected static void WriteVersionText(string json) => File.WriteAllText(VersionFile, json);

    /// <summary>
    /// Builds the form as Program does, recording its balloons and answering its message boxes.
    /// </summary>
    private protected MainPortalForm Build(bool startMinimized = false, DialogResult answer = DialogResult.No)
    {
        // A unique name per Build, so no test signals another's form or a running client.
        ShowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "AlsaDex.Tests." + Guid.NewGuid().ToString("N"));
        Form = new MainPortalForm(startMinimized, ShowEvent);
        var balloonWindows = new HashSet<Form>();
        TrayIcon.BalloonTipShown += (_, _) =>
        {
            // Each form of the type named BalloonWindow is recorded once, from its title and text
            // fields; the set skips windows already recorded.
            foreach (var window in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow" && balloonWindows.Add(f)).ToList())
                Balloons.Add(Read<string>(window, "title") + "\n" + Read<string>(window, "text"));
        };
        var answeredDialogs = new HashSet<Form>();
        var dialogTimer = new System.Windows.Forms.Timer { Interval = 50 };
        dialogTimer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible && answeredDialogs.Add(f)).ToList())
            {
                Dialogs.Add(Read<string>(dialog, "msgbox_text"));
                // Setting DialogResult closes the modal message box with the answer given to
                // Build.
                dialog.DialogResult = answer;
            }
        };
        dialogTimer.Start();
        // The timer ends with its form, so a later Build in the same test does not leave two
        // timers answering.
        Form.Disposed += (_, _) => dialogTimer.Dispose();
        return Form;
    }

    /// <summary>
    /// Builds and shows the form as Application.Run does, then waits for the first successful poll.
    /// </summary>
    private protected MainPortalForm Start(bool startMinimized = false, DialogResult answer = DialogResult.No)
    {
        Build(startMinimized, answer).Show();
        PumpUntil(() => Field<bool>("_baselineSeeded"));
        return Form;
    }

    protected NotifyIcon TrayIcon => Field<NotifyIcon>("_trayIcon");
    protected CoreWebView2 Browser => Field<WebView2>("_webView").CoreWebView2;
    protected ToolStripMenuItem NotificationsToggle => Field<ToolStripMenuItem>("_trayNotificationsToggleItem");
    protected string StatusText => Field<ToolStripMenuItem>("_trayStatusItem").Text;
    protected HashSet<string> SeenIds => Field<HashSet<string>>("_seenNotificationIds");
    protected string SettingsPath => Path.Combine(DataDir, "desktop_settings.json");
    protected string SettingsJson => File.ReadAllText(SettingsPath);
    protected string SeenIdsPath => Path.Combine(DataDir, "seen_notifications.json");
    protected string[] SavedSeenIds => System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(SeenIdsPath))!;
    protected static string? RunRegistryValue => Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue(RunValue) as string;
    protected static string[] OpenedUrls => File.ReadAllLines(OpenedUrlsFile);

    /// <summary>
    /// Single throws when no item or more than one item contains the text, so each icon must be
    /// unique in the menu.
    /// </summary>
    protected ToolStripMenuItem MenuItem(string textPart) =>
        TrayIcon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text.Contains(textPart));

    protected T Field<T>(string name) => Read<T>(Form, name);

    private static T Read<T>(object target, string name)
    {
        // Walks the base types, since GetField does not return private fields declared on a base
        // class.
        for (var type = target.GetType(); type is not null; type = type.BaseType)
            if (type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) is { } field) return (T)field.GetValue(target)!;
        throw new MissingFieldException(target.GetType().Name, name);
    }

    /// <summary>
    /// Calls one of the form's private methods and pumps messages until its task ends.
    /// </summary>
    protected void Call(string method, params object[] args)
    {
        var result = typeof(MainPortalForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Form, args);
        // Methods that return no task come back at once, with any work they started still pending.
        if (result is Task task) PumpUntil(() => task.IsCompleted);
    }

    /// <summary>
    /// Raises one of the tray icon's events as a click of the user would.
    /// </summary>
    protected void RaiseTrayEvent(string onEvent) =>
        typeof(NotifyIcon).GetMethod(onEvent, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(TrayIcon, [EventArgs.Empty]);

    /// <summary>
    /// Pumping on this thread lets the form's awaits continue, since they resume on the WinForms
    /// message loop; after 20 seconds the Assert fails the test.
    /// </summary>
    protected static void PumpUntil(Func<bool> done, int timeoutMs = 20000)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out waiting for the client");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Keeps pumping messages for the given time, such as 300 ms, with no condition to meet.
    /// </summary>
    protected static void Pump(int ms) { var watch = Stopwatch.StartNew(); PumpUntil(() => watch.ElapsedMilliseconds >= ms); }

    public void Dispose()
    {
        if (Form is not null && !Form.IsDisposed) Form.Dispose();
        ShowEvent?.Dispose();
        // Leftover balloon windows are disposed, so that the next test does not record them.
        foreach (var window in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow").ToList()) window.Dispose();
    }
}
