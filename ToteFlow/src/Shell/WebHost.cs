using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ToteFlow.Shell;

/// <summary>
/// Sets up a WebView2 on the app's shared environment and routes what the page asks of the shell:
/// another screen of ours opens in a shell window, the update window opens on request, other
/// addresses open in the normal browser.
/// </summary>
public static class WebHost
{
    public static async Task Init(WebView2 web, Window owner)
    {
        await web.EnsureCoreWebView2Async(App.WebEnv);
        var core = web.CoreWebView2;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.NewWindowRequested += (_, e) => { e.Handled = true; Open(e.Uri); };
        core.WebMessageReceived += (_, e) =>
        {
            try
            {
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var msg = doc.RootElement;
                var type = msg.TryGetProperty("type", out var t) ? t.GetString() : null;
                if (type == "updates" && App.Updater != null) UpdateWindow.Open(App.Updater);
            }
            catch (Exception ex) { Log.Write($"Page message from {owner.Title}: {ex.Message}"); }
        };
    }

    /// <summary>A screen of this server opens in a shell window; anything else in the default browser.</summary>
    private static void Open(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return;
        var local = App.Server != null && Uri.TryCreate(App.Server.LocalUrl, UriKind.Absolute, out var home) && u.Authority == home.Authority;
        if (local) App.OpenWebWindow(u.PathAndQuery);
        else if (u.Scheme is "http" or "https")
            try { Process.Start(new ProcessStartInfo(u.ToString()) { UseShellExecute = true }); } catch { }
    }
}
