using System;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace ToteFlow.Shell;

/// <summary>
/// A screen of the tote in a window of its own: the TV display (full screen on the TV monitor)
/// or the manual.
/// </summary>
public sealed class WebWindow : Window
{
    private readonly WebView2 web = new();
    private string path;

    public WebWindow(string kind, string path)
    {
        this.path = path;
        Title = kind == "display" ? "ToteFlow — TV display" : "ToteFlow — Manual";
        Background = (System.Windows.Media.Brush)FindResource("Ink");
        web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0xFF, 0x10, 0x20, 0x2C);
        Content = web;
        Width = 1100;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (kind == "display")
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SourceInitialized += (_, _) => Native.Place(this, Native.PickMonitor(App.Settings.TvMonitor).Bounds);
            // Moved to another monitor (Win+Shift+Arrow): fill that one and remember it for next time.
            LocationChanged += (_, _) => FillMonitor();
            KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
        }
        Loaded += async (_, _) =>
        {
            await WebHost.Init(web, this);
            Navigate();
        };
    }

    private bool placing;

    private void FillMonitor()
    {
        if (placing || !IsLoaded) return;
        var m = Native.MonitorOf(this);
        if (m.Name == App.Settings.TvMonitor) return;
        App.Settings.TvMonitor = m.Name;
        App.Settings.Save();
        placing = true;
        try { Native.Place(this, m.Bounds); } finally { placing = false; }
    }

    private void Navigate()
    {
        if (web.CoreWebView2 != null && App.Server != null) web.CoreWebView2.Navigate(App.Server.LocalUrl.TrimEnd('/') + path);
    }

    /// <summary>Shows another page of the same kind in this window and brings it forward.</summary>
    public void Show(string newPath)
    {
        path = newPath;
        Navigate();
        Show();
        Activate();
        Native.BringToFront(this);
    }

    /// <summary>After the server restarts, load the page again from the new server.</summary>
    public void Reconnect() => Navigate();
}
