/*
 * Stand-in for the WebView2 browser core on machines without WebView2 (it runs on Windows only).
 * Pages are fetched with the stand-in's own HttpClient and cookie container; what a page itself
 * would ask for (a new window, a permission) is raised by RequestNewWindow and RequestPermission.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// This stub has four kinds, the first being Microphone; WebView2's enum starts with
/// UnknownPermission and also holds further kinds such as OtherSensors and ClipboardRead.
/// </summary>
public enum CoreWebView2PermissionKind { Microphone, Camera, Notifications, Geolocation }

/// <summary>
/// There is no Deny state here, unlike WebView2, whose enum also has Deny, so a handler can only
/// leave a request at Default or allow it.
/// </summary>
public enum CoreWebView2PermissionState { Default, Allow }

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment() { }

    /// <summary>
    /// Creates the user data folder; the browser folder is not used by the stand-in.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder)
    {
        if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2Stand-in/1.0";
}

public sealed class CoreWebView2Cookie
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}

public sealed class CoreWebView2CookieManager
{
    private readonly CookieContainer _cookies;

    internal CoreWebView2CookieManager(CookieContainer cookies) => _cookies = cookies;

    public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) =>
        Task.FromResult(_cookies.GetCookies(new Uri(uri)).Cast<Cookie>()
            .Select(c => new CoreWebView2Cookie { Name = c.Name, Value = c.Value, Domain = c.Domain, Path = c.Path }).ToList());
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Handled { get; set; }
}

/// <summary>
/// These args carry nothing, whereas WebView2's report IsSuccess, WebErrorStatus and NavigationId;
/// the stub raises the event the same way after a failed fetch as after a good one.
/// </summary>
public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind) { Uri = uri; PermissionKind = kind; }
    public string Uri { get; }
    public CoreWebView2PermissionKind PermissionKind { get; }
    public CoreWebView2PermissionState State { get; set; }
}

public sealed class CoreWebView2
{
    private readonly CookieContainer _cookies = new();
    private readonly HttpClient _http;
    private readonly Action<string> _show;

    internal CoreWebView2(Action<string> show)
    {
        _show = show;
        _http = new HttpClient(new HttpClientHandler { CookieContainer = _cookies, UseCookies = true });
        CookieManager = new CoreWebView2CookieManager(_cookies);
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2CookieManager CookieManager { get; }
    public Uri? Source { get; private set; }

    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;

    public void Navigate(string uri) => _ = LoadAsync(new Uri(uri));

    public void Reload()
    {
        if (Source is not null) _ = LoadAsync(Source);
    }

    /// <summary>
    /// Raises NewWindowRequested as a page opening a window would; returns whether the host handled it.
    /// </summary>
    public bool RequestNewWindow(string uri)
    {
        var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
        NewWindowRequested?.Invoke(this, args);
        return args.Handled;
    }

    /// <summary>
    /// Raises PermissionRequested as a page asking for a permission would; returns the host's answer.
    /// </summary>
    public CoreWebView2PermissionState RequestPermission(string uri, CoreWebView2PermissionKind kind)
    {
        var args = new CoreWebView2PermissionRequestedEventArgs(uri, kind);
        PermissionRequested?.Invoke(this, args);
        return args.State;
    }

    private async Task LoadAsync(Uri uri)
    {
        Source = uri;
        _show(uri + "\r\n\r\n…");
        string text;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
            using var response = await _http.SendAsync(request);
            text = $"{(int)response.StatusCode} {response.ReasonPhrase}\r\n\r\n" + Regex.Replace(await response.Content.ReadAsStringAsync(), "<[^>]*>", " ").Trim();
        }
        catch (Exception ex)
        {
            text = ex.GetBaseException().Message;
        }
        _show(uri + "\r\n\r\n" + text);
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
    }
}
