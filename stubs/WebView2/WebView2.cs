/*
 * Stand-in for the WebView2 browser control on machines without WebView2 (it runs on Windows
 * only). It is compiled in place of the real package there; the page is fetched over HTTP(S) and
 * its address and text are shown in a read-only text box that fills the control.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The browser control: a text box showing the current page, driven by its CoreWebView2.
/// </summary>
public class WebView2 : Control
{
    private readonly TextBox _pageView = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };

    public WebView2() => Controls.Add(_pageView);

    /// <summary>
    /// Null until EnsureCoreWebView2Async has run.
    /// </summary>
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    /// <summary>
    /// The page shown; setting it navigates there.
    /// </summary>
    public Uri? Source
    {
        get => CoreWebView2?.Source;
        set => CoreWebView2.Navigate(value!.AbsoluteUri);
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(ShowPage);
        return Task.CompletedTask;
    }

    private void ShowPage(string text)
    {
        _pageView.Text = text;
        // Mono shrinks the text box to one line when its text changes; laying out again refills the control.
        PerformLayout();
    }
}
