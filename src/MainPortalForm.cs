/*
 * Hosts the portal in a WebView2 browser inside a window that hides to the notification area
 * instead of closing, and runs a background notification poller beside it. The poller copies the
 * browser's cookies into its own HttpClient so requests reuse the web login, then updates tray
 * menu counters and shows balloon tips for new unread items. Seen notification ids and client
 * settings persist as JSON files in a per-user data folder, and auto-start is kept in the current
 * user's Run registry key. A background wait on a shared event lets another process bring the
 * window forward, with calls marshalled back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace AlsaDex;

/// <summary>
/// Owns the browser, tray icon, poll timer and HTTP client, and disposes them itself in Dispose.
/// </summary>
internal sealed class MainPortalForm : Form
{
    /// <summary>
    /// Used as the portal origin for routing new-window and permission requests, as the cookie
    /// lookup origin, and as the root for the portal requests and the link paths of notifications
    /// and menu items.
    /// </summary>
    private const string BaseOrigin = "https://pridatro.example";
    private const string StartUrl = BaseOrigin + "/pwa-start";
    private const string CurrentClientVersion = "2.25.0";
    private const string StartupRunRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Serves both as the Run registry value name and as the name of the per-user data folder.
    /// </summary>
    private const string StartupValueName = "PridatroGarnobexDesktop";

    /// <summary>
    /// When true, the form starts invisible and off the taskbar, and startup error dialogs are
    /// suppressed.
    /// </summary>
    private readonly bool _startMinimized;
    /// <summary>
    /// Waited on by the background listener; a signal restores and activates the window.
    /// </summary>
    private readonly EventWaitHandle _showEvent;
    private readonly WebView2 _webView;
    private readonly NotifyIcon _trayIcon;
    private readonly ToolStripMenuItem _trayHeaderItem;
    private readonly ToolStripMenuItem _trayStatusItem;
    private readonly ToolStripMenuItem _trayChatItem;
    private readonly ToolStripMenuItem _trayTicketsItem;
    private readonly ToolStripMenuItem _trayAnnouncementsItem;
    private readonly ToolStripMenuItem _trayNotificationsToggleItem;
    private readonly ToolStripMenuItem _trayAutoStartToggleItem;
    /// <summary>
    /// Sends the polling, health and version requests; its cookies come only from
    /// SyncCookiesFromWebViewAsync.
    /// </summary>
    private readonly HttpClient _pollClient;
    private readonly System.Windows.Forms.Timer _pollTimer;
    /// <summary>
    /// Cancelled when the form closes or is disposed, which wakes the listener thread so its loop
    /// can end.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCts = new();
    private readonly string _dataDir;
    private readonly string _seenPath;
    private readonly string _settingsPath;
    private readonly CookieContainer _cookieContainer = new();
    /// <summary>
    /// Ids compare case-insensitively, so "A1" and "a1" count as the same notification.
    /// </summary>
    private readonly HashSet<string> _seenNotificationIds = new(StringComparer.OrdinalIgnoreCase);
    private DesktopClientSettings _settings = new();

    private bool _allowCloseExit;
    /// <summary>
    /// Per-instance only: the first successful poll after start seeds the seen set once, and later
    /// polls skip that step.
    /// </summary>
    private bool _baselineSeeded;
    /// <summary>
    /// Limits automatic update prompts to one per run; manual checks ignore it.
    /// </summary>
    private bool _updatePromptShown;
    private bool _minimizeTipShownThisSession;
    /// <summary>
    /// Relative portal path opened when a balloon is clicked; the most recent balloon's link wins
    /// because each new balloon overwrites it.
    /// </summary>
    private string _pendingBalloonUrl = "/admin/chat";

    public MainPortalForm(bool startMinimized, EventWaitHandle showEvent)
    {
        _startMinimized = startMinimized;
        _showEvent = showEvent;
        // Everything persistent lives under LocalApplicationData, including the WebView2 user data
        // folder created later in InitializeAsync.
        _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StartupValueName);
        Directory.CreateDirectory(_dataDir);
        _seenPath = Path.Combine(_dataDir, "seen_notifications.json");
        _settingsPath = Path.Combine(_dataDir, "desktop_settings.json");
        // Settings must load before the tray menu is built, because the notifications toggle reads
        // its initial check state from them.
        LoadSeenIds();
        LoadSettings();
        // Runs before the auto-start menu item is created, so that item's check state reflects any
        // registration just written.
        InitializeAutoStartOnFirstRunOrSyncPath();

        Text = "راهکار الکترونیک سهند | سامانه جامع سازمانی (v2.25.0)";
        Width = 1320;
        Height = 840;
        MinimumSize = new Size(920, 620);
        StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = RightToLeft.Yes;

        // Opacity 0 and no taskbar button keep a hidden start from flashing; the Shown handler
        // hides the form and restores both.
        if (_startMinimized)
        {
            Opacity = 0;
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
        }

        var appIcon = LoadBrandIcon();
        Icon = appIcon;

        // Cookies from the web view are added to this container, so API polls carry the user's
        // portal session.
        var handler = new HttpClientHandler
        {
            CookieContainer = _cookieContainer,
            UseCookies = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
        _pollClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };

        _webView = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(_webView);

        var trayMenu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        _trayHeaderItem = new ToolStripMenuItem("🏢 راهکار الکترونیک سهند (v2.25.0)") { Enabled = false };
        _trayStatusItem = new ToolStripMenuItem("🟢 آماده دریافت اعلان‌های زنده سامانه", null, (_, _) => RestoreWindowToUrl());
        var openHomeItem = new ToolStripMenuItem("🏠 باز کردن پیشخوان اصلی سهند", null, (_, _) => RestoreWindowToUrl(StartUrl)) { Font = new Font(trayMenu.Font, FontStyle.Bold) };
        _trayChatItem = new ToolStripMenuItem("💬 چت سازمانی و پروژه‌ها", null, (_, _) => RestoreWindowToUrl($"{BaseOrigin}/admin/chat"));
        var tasksItem = new ToolStripMenuItem("📋 کارتابل تسک‌ها و پروژه‌ها", null, (_, _) => RestoreWindowToUrl($"{BaseOrigin}/staff/tasks"));
        var todosItem = new ToolStripMenuItem("✅ چک‌لیست کارهای شخصی (ToDo)", null, (_, _) => RestoreWindowToUrl($"{BaseOrigin}/staff/todos"));
        _trayTicketsItem = new ToolStripMenuItem("🎫 کارتابل تیکت‌ها و پشتیبانی", null, (_, _) => RestoreWindowToUrl($"{BaseOrigin}/staff/tickets"));
        var dailyReportItem = new ToolStripMenuItem("🕒 ثبت گزارش کار روزانه", null, (_, _) => RestoreWindowToUrl($"{BaseOrigin}/staff/dailyreports"));
        _trayAnnouncementsItem = new ToolStripMenuItem("📢 اعلان‌ها و آگهی‌های سیستم", null, (_, _) => RestoreWindowToUrl($"{BaseOrigin}/announcements"));
        var profileItem = new ToolStripMenuItem("👤 پروفایل و تنظیمات حساب", null, (_, _) => RestoreWindowToUrl($"{BaseOrigin}/admin/profile"));
        var reloadItem = new ToolStripMenuItem("🔄 بازخوانی صفحه فعلی", null, (_, _) => ReloadCurrentPage());
        // The notifications and auto-start items toggle their own check mark; their handlers take
        // the new value from Checked.
        _trayNotificationsToggleItem = new ToolStripMenuItem("🔔 اعلان‌های زنده کنار ساعت (فعال)") { CheckOnClick = true, Checked = _settings.NotificationsEnabled };
        _trayNotificationsToggleItem.Click += async (_, _) => await OnToggleNotificationsAsync();
        _trayAutoStartToggleItem = new ToolStripMenuItem("🚀 اجرای خودکار هنگام بالا آمدن ویندوز (Startup)") { CheckOnClick = true, Checked = IsAutoStartRegistered() };
        _trayAutoStartToggleItem.Click += (_, _) => OnToggleAutoStart();
        var connectionTestItem = new ToolStripMenuItem("🧪 ارسال اعلان آزمایشی و تست اتصال", null, async (_, _) => await RunConnectionAndNotificationSelfTestAsync());
        var shortcutItem = new ToolStripMenuItem("🖥️ ساخت میانبر روی دسکتاپ", null, (_, _) => CreateDesktopShortcutInteractive());
        var hideItem = new ToolStripMenuItem("📌 مخفی‌سازی در کنار ساعت ویندوز", null, (_, _) => HideToTray(false));
        var updateItem = new ToolStripMenuItem("🆕 بررسی به‌روزرسانی کلاینت", null, async (_, _) => await CheckClientUpdateAsync(manual: true));
        // Setting the flag first makes OnFormClosingToTray let this close through instead of
        // hiding to the tray.
        var exitItem = new ToolStripMenuItem("❌ خروج کامل از برنامه", null, (_, _) => { _allowCloseExit = true; Close(); });
        trayMenu.Items.AddRange([_trayHeaderItem, _trayStatusItem, new ToolStripSeparator(), openHomeItem, _trayChatItem, tasksItem, todosItem, _trayTicketsItem, dailyReportItem, _trayAnnouncementsItem, profileItem, reloadItem, new ToolStripSeparator(), _trayNotificationsToggleItem, _trayAutoStartToggleItem, connectionTestItem, shortcutItem, hideItem, updateItem, new ToolStripSeparator(), exitItem]);

        _trayIcon = new NotifyIcon { Icon = appIcon, Visible = true, ContextMenuStrip = trayMenu };
        SetTrayTextSafe("راهکار الکترونیک سهند v2.25.0 • فعال");
        _trayIcon.DoubleClick += (_, _) => RestoreWindowToUrl();
        _trayIcon.BalloonTipClicked += (_, _) => RestoreWindowToUrl($"{BaseOrigin}{_pendingBalloonUrl}");

        // A Windows Forms timer, so each 10-second tick runs the async poll on the UI thread where
        // tray items can be updated directly.
        _pollTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        _pollTimer.Tick += async (_, _) => await PollNotificationsSafelyAsync();
        // This static event is unsubscribed in FormClosed; otherwise SystemEvents would keep a
        // reference to the form after it closes.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        Load += async (_, _) => await InitializeAsync();
        // Shown still fires for a minimized start; hiding here and only then restoring opacity and
        // the taskbar button means a later RestoreWindowToUrl shows a normal window.
        Shown += (_, _) =>
        {
            if (_startMinimized)
            {
                HideToTray(false);
                Opacity = 1.0;
                ShowInTaskbar = true;
            }
        };
        FormClosing += OnFormClosingToTray;
        // Cancelling here releases the listener thread from its WaitAny once the window has closed
        // for good.
        FormClosed += (_, _) =>
        {
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _shutdownCts.Cancel();
        };
        // Starts the listener last, after all controls and the tray icon exist, because it may
        // call RestoreWindowToUrl.
        StartShowSignalListener();
    }

    /// <summary>
    /// Prefers the location of the client's own assembly when it names an existing file (under Mono
    /// the process is the mono binary), otherwise falls back to Application.ExecutablePath; used for
    /// the Run value, the shortcut target and the fallback icon.
    /// </summary>
    private static string GetExecutablePathSafe()
    {
        var probe = typeof(Program).Assembly.Location;
        if (!string.IsNullOrWhiteSpace(probe) && File.Exists(probe)) return probe;
        return Application.ExecutablePath;
    }

    /// <summary>
    /// Tries an embedded resource whose name ends in "app.ico", then the executable's associated
    /// icon, then the stock application icon; any exception also ends at the stock icon.
    /// </summary>
    private static Icon LoadBrandIcon()
    {
        try
        {
            var asm = typeof(Program).Assembly;
            var resName = Array.Find(asm.GetManifestResourceNames(), n => n.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(resName))
            {
                using var stream = asm.GetManifestResourceStream(resName);
                if (stream is not null) return new Icon(stream);
            }
            // ExtractAssociatedIcon runs only when no matching resource exists or its stream is
            // null.
            return Icon.ExtractAssociatedIcon(GetExecutablePathSafe()) ?? SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }

    /// <summary>
    /// Runs a thread-pool loop that blocks on the show event or the shutdown token, whichever is
    /// signalled first.
    /// </summary>
    private void StartShowSignalListener()
    {
        _ = Task.Run(() =>
        {
            // WaitAny returns the index into this array: 0 means the show event, 1 means shutdown.
            var handles = new WaitHandle[] { _showEvent, _shutdownCts.Token.WaitHandle };
            while (!_shutdownCts.IsCancellationRequested)
            {
                try
                {
                    var index = WaitHandle.WaitAny(handles);
                    // BeginInvoke needs a created handle, so a signal before the handle exists or
                    // after disposal ends the loop, as do shutdown and any exception.
                    if (index == 0 && !IsDisposed && IsHandleCreated)
                    {
                        BeginInvoke(new Action(() => RestoreWindowToUrl()));
                    }
                    else break;
                }
                catch (ObjectDisposedException) { break; }
                catch { break; }
            }
        });
    }

    /// <summary>
    /// After the machine resumes from sleep, an immediate poll runs instead of waiting for the next
    /// timer tick.
    /// </summary>
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume && !IsDisposed && IsHandleCreated)
        {
            BeginInvoke(new Action(async () => await PollNotificationsSafelyAsync()));
        }
    }

    /// <summary>
    /// Creates the WebView2 environment, wires the browser events, loads the start page, then
    /// starts polling and checks for an update; any failure ends initialization, and the error
    /// dialog appears only when the window is visible.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            // A dedicated user data folder keeps this client's browser profile and cookies
            // separate from other WebView2 hosts.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(_dataDir, "WebView2"));
            await _webView.EnsureCoreWebView2Async(env);

            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            try
            {
                // The marker is appended only if it is missing, so repeated initialization never
                // duplicates it.
                var ua = _webView.CoreWebView2.Settings.UserAgent ?? string.Empty;
                if (!ua.Contains("PridatroNativeDesktop", StringComparison.OrdinalIgnoreCase))
                    _webView.CoreWebView2.Settings.UserAgent = ua + " PridatroNativeDesktop/2.25";
            }
            catch { }

            // Links on the portal origin open in the same view, other http or https
            // links go to the default browser, and anything else is left to WebView2's default
            // handling.
            _webView.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                var url = args.Uri ?? string.Empty;
                if (IsPortalOrigin(url))
                {
                    args.Handled = true;
                    _webView.CoreWebView2.Navigate(url);
                }
                else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    args.Handled = true;
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                }
            };

            // Every finished navigation copies cookies and polls, so logging in through the page
            // quickly updates the tray state.
            _webView.CoreWebView2.NavigationCompleted += async (_, _) =>
            {
                await SyncCookiesFromWebViewAsync();
                await PollNotificationsSafelyAsync();
            };

            // Requests from other origins return without setting State; portal origins get camera,
            // microphone and notifications allowed, and other permission kinds keep the default
            // prompt.
            _webView.CoreWebView2.PermissionRequested += (_, args) =>
            {
                if (!IsPortalOrigin(args.Uri)) return;
                switch (args.PermissionKind)
                {
                    case CoreWebView2PermissionKind.Microphone:
                    case CoreWebView2PermissionKind.Camera:
                    case CoreWebView2PermissionKind.Notifications:
                        args.State = CoreWebView2PermissionState.Allow;
                        break;
                }
            };

            _webView.Source = new Uri(StartUrl);
            _pollTimer.Start();
            await PollNotificationsSafelyAsync();
            await CheckClientUpdateAsync();
        }
        catch (Exception ex)
        {
            if (!_startMinimized)
            {
                MessageBox.Show("خطا در راه‌اندازی موتور نمایشگر (WebView2): " + ex.Message + "\nلطفاً نصب Microsoft Edge WebView2 Runtime را بررسی کنید.",
                    "خطای راه‌اندازی", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    private static bool IsPortalOrigin(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var portal = new Uri(BaseOrigin);
        return string.Equals(uri.GetLeftPart(UriPartial.Authority), portal.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies every browser cookie for the portal origin into the poll client's container,
    /// replacing cookies of the same name, path and domain so refreshed session values take effect.
    /// </summary>
    private async Task SyncCookiesFromWebViewAsync()
    {
        try
        {
            if (_webView.CoreWebView2 is null) return;
            var cookies = await _webView.CoreWebView2.CookieManager.GetCookiesAsync(BaseOrigin);
            var uri = new Uri(BaseOrigin);
            foreach (var c in cookies)
            {
                // A blank domain falls back to the portal host, and a leading dot is trimmed; for
                // example ".pridatro.example" becomes "pridatro.example".
                var domain = string.IsNullOrWhiteSpace(c.Domain) ? uri.Host : c.Domain.TrimStart('.');
                _cookieContainer.Add(uri, new Cookie(c.Name, c.Value, string.IsNullOrWhiteSpace(c.Path) ? "/" : c.Path, domain));
            }
        }
        catch { }
    }

    /// <summary>
    /// Fetches up to 15 notifications, updates the tray counters, seeds the seen set on first
    /// success, then shows balloons for unread ids not seen before, or for all unread ids when
    /// forceNotifyUnread is true.
    /// </summary>
    private async Task PollNotificationsSafelyAsync(bool forceNotifyUnread = false)
    {
        try
        {
            await SyncCookiesFromWebViewAsync();
            using var resp = await _pollClient.GetAsync($"{BaseOrigin}/api/notifications?limit=15");
            // On 401 or 403 the counters are left unchanged and only the waiting-for-login texts
            // are shown.
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                _trayStatusItem.Text = "🟡 در انتظار ورود به حساب کاربری در برنامه";
                SetTrayTextSafe("سهند v2.25.0 • نیاز به ورود");
                return;
            }
            if (!resp.IsSuccessStatusCode)
            {
                _trayStatusItem.Text = $"🟡 عدم دسترسی موقت به سرور ({(int)resp.StatusCode})";
                return;
            }

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // Missing counters read as 0; a non-numeric value throws, and the catch below switches
            // the status to the retrying text.
            var unreadCount = root.TryGetProperty("unreadCount", out var ucEl) ? ucEl.GetInt32() : 0;
            var chatUnread = root.TryGetProperty("chatUnreadCount", out var chatEl) ? chatEl.GetInt32() : 0;
            var ticketPending = root.TryGetProperty("ticketActionableCount", out var tickEl) ? tickEl.GetInt32() : 0;

            UpdateTrayCounters(unreadCount, chatUnread, ticketPending);

            if (!root.TryGetProperty("items", out var itemsEl) || itemsEl.ValueKind != JsonValueKind.Array) return;

            // On the first poll, items that are read, or older than 15 minutes, are marked seen so
            // a restart does not replay old alerts; a missing or unparsable date becomes
            // DateTime.MinValue and is always older.
            if (!_baselineSeeded)
            {
                var now = DateTime.UtcNow;
                foreach (var item in itemsEl.EnumerateArray())
                {
                    var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    var isRead = item.TryGetProperty("isRead", out var readEl) && readEl.GetBoolean();
                    var createdAtUtc = item.TryGetProperty("createdAtUtc", out var cEl) && DateTime.TryParse(cEl.GetString(), out var cDt) ? cDt.ToUniversalTime() : DateTime.MinValue;
                    if (isRead || now - createdAtUtc > TimeSpan.FromMinutes(15)) _seenNotificationIds.Add(id);
                }
                _baselineSeeded = true;
                SaveSeenIds();
            }

            // With notifications off, the counters and baseline still update, but no balloon is
            // shown and no id is added.
            if (!_settings.NotificationsEnabled) return;

            var notifiedNew = 0;
            foreach (var item in itemsEl.EnumerateArray())
            {
                var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(id)) continue;
                var isRead = item.TryGetProperty("isRead", out var readEl) && readEl.GetBoolean();
                if (isRead) continue;

                // Add runs before the cap check, so unread ids beyond the second balloon are still
                // recorded as seen and will not produce balloons on later polls unless forced.
                var isFirstOccurrence = _seenNotificationIds.Add(id);
                if (!isFirstOccurrence && !forceNotifyUnread) continue;
                // At most two balloons per poll; each ShowBalloonTip replaces the previous one, so
                // the second is what remains on screen.
                if (notifiedNew >= 2) continue;

                var title = item.TryGetProperty("title", out var titleEl) ? titleEl.GetString() ?? "اعلان جدید سهند" : "اعلان جدید سهند";
                var message = item.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? string.Empty : string.Empty;
                var url = item.TryGetProperty("linkUrl", out var urlEl) ? urlEl.GetString() ?? "/admin" : "/admin";

                _pendingBalloonUrl = url.StartsWith("/", StringComparison.Ordinal) ? url : "/admin";
                _trayIcon.ShowBalloonTip(7500, title, string.IsNullOrWhiteSpace(message) ? "برای مشاهده جزئیات کلیک کنید." : message, ToolTipIcon.Info);
                notifiedNew++;
            }

            // Saving only after a balloon still covers new ids, because the first unseen unread id
            // always produces a balloon.
            if (notifiedNew > 0) SaveSeenIds();
        }
        catch
        {
            _trayStatusItem.Text = "🟡 در حال تلاش مجدد برای اتصال به سرور...";
        }
    }

    /// <summary>
    /// Rewrites the chat, tickets and announcements labels with their counts, and sets the status
    /// item and tooltip to either a summary or the connected text.
    /// </summary>
    private void UpdateTrayCounters(int unreadCount, int chatUnread, int ticketPending)
    {
        _trayChatItem.Text = chatUnread > 0 ? $"💬 چت سازمانی ({chatUnread} پیام جدید)" : "💬 چت سازمانی و پروژه‌ها";
        _trayTicketsItem.Text = ticketPending > 0 ? $"🎫 تیکت‌های پشتیبانی ({ticketPending} منتظر اقدام)" : "🎫 کارتابل تیکت‌ها و پشتیبانی";
        _trayAnnouncementsItem.Text = unreadCount > 0 ? $"📢 اعلان‌ها و پیام‌ها ({unreadCount} نخوانده)" : "📢 اعلان‌ها و آگهی‌های سیستم";

        // The tooltip count excludes tickets; for example unread 3, chat 2, tickets 1 gives 5
        // alerts and 1 ticket.
        int totalAlerts = unreadCount + chatUnread;
        if (totalAlerts > 0 || ticketPending > 0)
        {
            _trayStatusItem.Text = $"🔔 {unreadCount} اعلان • {chatUnread} چت • {ticketPending} تیکت";
            SetTrayTextSafe($"سهند • {totalAlerts} اعلان / {ticketPending} تیکت");
        }
        else
        {
            _trayStatusItem.Text = "🟢 متصل و همگام • اعلان‌ها فعال است";
            SetTrayTextSafe("سهند v2.25.0 • آنلاین و فعال");
        }
    }

    /// <summary>
    /// Truncates to the first 63 characters; for example a 70-character text keeps characters 0 to
    /// 62.
    /// </summary>
    private void SetTrayTextSafe(string text)
    {
        _trayIcon.Text = text.Length <= 63 ? text : text[..63];
    }

    /// <summary>
    /// Persists the new state right away; turning it on also forces a poll so unread items already
    /// present show balloons.
    /// </summary>
    private async Task OnToggleNotificationsAsync()
    {
        _settings.NotificationsEnabled = _trayNotificationsToggleItem.Checked;
        _trayNotificationsToggleItem.Text = _settings.NotificationsEnabled ? "🔔 اعلان‌های زنده کنار ساعت (فعال)" : "🔕 اعلان‌های زنده کنار ساعت (غیرفعال)";
        SaveSettings();
        if (_settings.NotificationsEnabled)
        {
            _trayIcon.ShowBalloonTip(4000, "اعلان‌های سهند فعال شد", "از این پس پیام‌های چت، تسک‌ها و تیکت‌ها به‌صورت آنی کنار ساعت نمایش داده می‌شوند.", ToolTipIcon.Info);
            // Forcing makes already seen unread ids eligible again, still capped at two balloons.
            await PollNotificationsSafelyAsync(true);
        }
    }

    /// <summary>
    /// Records that the user chose, so first-run logic never overrides it, then writes or removes
    /// the Run value; on failure the menu check is flipped back and the error is shown.
    /// </summary>
    private void OnToggleAutoStart()
    {
        var enable = _trayAutoStartToggleItem.Checked;
        _settings.AutoStartEnabled = enable;
        _settings.AutoStartInitialized = true;
        SaveSettings();
        if (ApplyStartupRegistration(enable, out var error))
            _trayIcon.ShowBalloonTip(4500, enable ? "اجرای خودکار ویندوز فعال شد" : "اجرای خودکار ویندوز غیرفعال شد", enable ? "با روشن شدن ویندوز، برنامه سهند به‌صورت خودکار کنار ساعت اجرا می‌شود." : "اجرای خودکار هنگام بوت ویندوز متوقف شد.", ToolTipIcon.Info);
        else
        {
            _trayAutoStartToggleItem.Checked = !enable;
            MessageBox.Show("امکان تغییر تنظیم Startup ویندوز نبود: " + error, "هشدار دسترسی ویندوز", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// On first run auto-start is turned on by default; on later runs an enabled setting rewrites
    /// the Run value, so it points at the executable's current path with the --minimized argument.
    /// </summary>
    private void InitializeAutoStartOnFirstRunOrSyncPath()
    {
        try
        {
            if (!_settings.AutoStartInitialized)
            {
                _settings.AutoStartInitialized = true;
                _settings.AutoStartEnabled = true;
                SaveSettings();
                ApplyStartupRegistration(true, out _);
            }
            else if (_settings.AutoStartEnabled) ApplyStartupRegistration(true, out _);
        }
        catch { }
    }

    /// <summary>
    /// Any non-blank string under the value name counts as registered, whatever path it holds.
    /// </summary>
    private static bool IsAutoStartRegistered()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupRunRegistryPath, false);
            return !string.IsNullOrWhiteSpace(key?.GetValue(StartupValueName) as string);
        }
        catch { return false; }
    }

    /// <summary>
    /// Opens the Run key writable, creating it if absent; enabling writes the quoted executable
    /// path plus --minimized, disabling deletes the value without throwing if it is missing.
    /// </summary>
    private static bool ApplyStartupRegistration(bool enabled, out string error)
    {
        error = string.Empty;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupRunRegistryPath, true) ?? Registry.CurrentUser.CreateSubKey(StartupRunRegistryPath, true);
            if (key is null) { error = "دسترسی به کلید Startup رجیستری ویندوز وجود ندارد."; return false; }
            if (enabled) key.SetValue(StartupValueName, "\"" + GetExecutablePathSafe() + "\" --minimized", RegistryValueKind.String);
            else key.DeleteValue(StartupValueName, false);
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>
    /// Calls the health endpoint, shows one balloon with the connection result and auto-start
    /// state, then forces a poll that may replace that balloon with up to two unread notifications.
    /// </summary>
    private async Task RunConnectionAndNotificationSelfTestAsync()
    {
        string connStatus = "در حال بررسی...";
        try
        {
            using var resp = await _pollClient.GetAsync($"{BaseOrigin}/health");
            connStatus = resp.IsSuccessStatusCode ? "اتصال به سرور برقرار است (آنلاین)" : $"کد وضعیت سرور: {(int)resp.StatusCode}";
        }
        catch (Exception ex) { connStatus = "خطا در ارتباط با سرور: " + ex.Message; }

        // Clicking the test balloon opens the chat page, unless a later balloon from the forced
        // poll overwrites the path.
        _pendingBalloonUrl = "/admin/chat";
        _trayIcon.ShowBalloonTip(6000, "🔔 آزمایش اعلان و وضعیت سهند", connStatus + $"\nاجرای خودکار ویندوز: {(IsAutoStartRegistered() ? "فعال ✓" : "غیرفعال")}", ToolTipIcon.Info);
        await PollNotificationsSafelyAsync(true);
    }

    /// <summary>
    /// Creates the .lnk on the user's desktop through the WScript.Shell COM object, using
    /// late-bound dynamic calls.
    /// </summary>
    private void CreateDesktopShortcutInteractive()
    {
        try
        {
            string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "راهکار الکترونیک سهند.lnk");
            string executablePath = GetExecutablePathSafe();
            // A missing ProgID or failed instance creation throws into the catch, which reports
            // the error in a dialog.
            var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell COM object is unavailable.");
            dynamic shell = Activator.CreateInstance(shellType) ?? throw new InvalidOperationException("Failed to create WScript.Shell instance.");
            try
            {
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = executablePath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty;
                shortcut.Description = "سامانه جامع سازمانی راهکار الکترونیک سهند";
                // The ",0" suffix selects the first icon resource in the executable.
                shortcut.IconLocation = executablePath + ",0";
                shortcut.Save();
            }
            finally
            {
                // The shell COM object is released even if setting shortcut properties or saving
                // throws.
                if (System.Runtime.InteropServices.Marshal.IsComObject(shell)) System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }
            _trayIcon.ShowBalloonTip(4500, "میانبر دسکتاپ ساخته شد", "آیکون راهکار الکترونیک سهند روی صفحه دسکتاپ ایجاد شد.", ToolTipIcon.Info);
        }
        catch (Exception ex) { MessageBox.Show("ایجاد میانبر دسکتاپ با خطا مواجه شد: " + ex.Message, "راهکار الکترونیک سهند", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void ReloadCurrentPage()
    {
        if (_webView.CoreWebView2 is not null) _webView.CoreWebView2.Reload();
    }

    /// <summary>
    /// Reads windows.versionName and windows.downloadUrl from the version file and compares them
    /// with Version semantics; for example "2.26.0" is newer than "2.25.0", while "2.25" parses
    /// with no build part and compares as older.
    /// </summary>
    private async Task CheckClientUpdateAsync(bool manual = false)
    {
        try
        {
            using var doc = JsonDocument.Parse(await _pollClient.GetStringAsync($"{BaseOrigin}/apps/client-version.json"));
            if (!doc.RootElement.TryGetProperty("windows", out var winEl)) return;
            string? remoteVersion = winEl.TryGetProperty("versionName", out var rvEl) ? rvEl.GetString() : null;
            string? downloadUrl = winEl.TryGetProperty("downloadUrl", out var dlEl) ? dlEl.GetString() : null;
            // A missing or unparsable remote version falls to the branch below, so a manual check
            // then reports the client as up to date.
            if (!string.IsNullOrWhiteSpace(remoteVersion) && Version.TryParse(remoteVersion, out var remoteVer) && Version.TryParse(CurrentClientVersion, out var currentVer) && remoteVer > currentVer && (!_updatePromptShown || manual))
            {
                _updatePromptShown = true;
                if (MessageBox.Show($"نسخه جدید اپلیکیشن دسکتاپ سهند ({remoteVersion}) منتشر شده است.\nآیا مایل به دانلود نسخه جدید هستید؟", "به‌روزرسانی اپلیکیشن سهند", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes && !string.IsNullOrWhiteSpace(downloadUrl))
                    Process.Start(new ProcessStartInfo { FileName = downloadUrl, UseShellExecute = true });
            }
            else if (manual) MessageBox.Show("نسخه فعلی شما (2.25.0) کاملاً به‌روز است.", "به‌روزرسانی سهند", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { if (manual) MessageBox.Show("امکان بررسی نسخه جدید فراهم نشد: " + ex.Message, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Only user-initiated closes are cancelled and turned into hiding; other close reasons and the
    /// exit menu item let the form close.
    /// </summary>
    private void OnFormClosingToTray(object? sender, FormClosingEventArgs e)
    {
        if (!_allowCloseExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            // The explanatory balloon appears only on the first close-to-tray of each run.
            HideToTray(!_minimizeTipShownThisSession);
            _minimizeTipShownThisSession = true;
        }
    }

    private void HideToTray(bool showTip)
    {
        Hide();
        if (showTip) _trayIcon.ShowBalloonTip(3500, "سامانه سهند در کنار ساعت فعال است", "برنامه برای دریافت آنی اعلان‌ها در پس‌زمینه ویندوز باز ماند.", ToolTipIcon.Info);
    }

    /// <summary>
    /// Undoes the hidden-start state, shows and activates the window, and navigates only when a URL
    /// is given and the browser is ready; with no URL the current page stays.
    /// </summary>
    private void RestoreWindowToUrl(string? url = null)
    {
        if (!ShowInTaskbar) ShowInTaskbar = true;
        if (Opacity < 1.0) Opacity = 1.0;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        if (!string.IsNullOrWhiteSpace(url) && _webView.CoreWebView2 is not null)
            _webView.CoreWebView2.Navigate(url);
    }

    /// <summary>
    /// A missing file keeps the current settings; an unreadable or invalid file resets to a new
    /// settings object, so first-run auto-start logic then runs again.
    /// </summary>
    private void LoadSettings()
    {
        try { if (File.Exists(_settingsPath)) { var loaded = JsonSerializer.Deserialize<DesktopClientSettings>(File.ReadAllText(_settingsPath)); if (loaded is not null) _settings = loaded; } } catch { _settings = new DesktopClientSettings(); }
    }

    private void SaveSettings()
    {
        try { File.WriteAllText(_settingsPath, JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true })); } catch { }
    }

    /// <summary>
    /// Merges the saved ids into the set; a missing or invalid file leaves it unchanged.
    /// </summary>
    private void LoadSeenIds()
    {
        try { if (File.Exists(_seenPath)) { var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_seenPath)); if (list is not null) foreach (var id in list) _seenNotificationIds.Add(id); } } catch { }
    }

    /// <summary>
    /// Write failures are ignored, so a failed save only risks repeated balloons after the next
    /// restart.
    /// </summary>
    private void SaveSeenIds()
    {
        try
        {
            var latest = new List<string>(_seenNotificationIds);
            // Caps the file at 250 ids by keeping the last 250 in the set's enumeration order; for
            // example 300 ids become GetRange(50, 250).
            if (latest.Count > 250) latest = latest.GetRange(latest.Count - 250, 250);
            File.WriteAllText(_seenPath, JsonSerializer.Serialize(latest));
        }
        catch { }
    }

    /// <summary>
    /// Cancels the token before disposing it, so the listener wakes from WaitAny before the handle
    /// goes away; hiding the tray icon first keeps it from lingering in the notification area.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _shutdownCts.Cancel();
            _shutdownCts.Dispose();
            _pollTimer.Dispose();
            _pollClient.Dispose();
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _webView.Dispose();
        }
        base.Dispose(disposing);
    }
}
