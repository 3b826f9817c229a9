using System;
using System.Threading;
using System.Windows.Forms;

namespace AlsaDex;

/// <summary>
/// Starts the client; a second launch signals the running client's show event and exits.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Named auto-reset event shared by every launch of the client for the same user session.
    /// </summary>
    private const string ShowEventName = "PridatroGarnobexDesktop.ShowWindow";

    [STAThread]
    private static void Main(string[] args)
    {
        // The Run value passes --minimized, so a start at sign-in stays in the notification area.
        var startMinimized = Array.Exists(args, a => string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName, out var createdNew);
        if (!createdNew)
        {
            showEvent.Set();
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainPortalForm(startMinimized, showEvent));
    }
}
