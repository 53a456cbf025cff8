/*
 * Runs the desktop shell's lifecycle. It keeps one instance per session with a named mutex and
 * uses a named event so later launches bring the first one forward. Behind a splash it starts the
 * tote server, the WebView2 environment and then the main window, in that order. The static
 * server, settings and window map are shared by startup, SwitchPhones (which restarts the server
 * on the same port) and ExitApp, which tears everything down once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using ToteFlow.Engine;
using ToteFlow.Shell;

namespace ToteFlow;

/// <summary>
/// Startup and shutdown for ToteFlow. Boot order matters: the server has to listen before
/// WebView2 navigates anywhere, and the window only appears under the splash so a guest
/// screen never flashes a connection error.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Kept in a static field so the ownership taken at startup lasts for the whole process.
    /// </summary>
    static Mutex single = null!;
    static EventWaitHandle activate = null!;
    /// <summary>
    /// Keyed by kind, either "manual" or "display", so at most one window of each kind is tracked.
    /// </summary>
    static readonly Dictionary<string, WebWindow> windows = [];
    /// <summary>
    /// Fixed once at startup and reused by every StartServer call, so a restart in SwitchPhones
    /// binds the same port.
    /// </summary>
    static int port;

    public static ToteServer? Server { get; private set; }
    public static CoreWebView2Environment? WebEnv { get; private set; }
    public static AppPaths Paths { get; private set; } = null!;
    public static ShellSettings Settings { get; private set; } = null!;
    public static Updater Updater { get; private set; } = null!;

    /// <summary>Set once shutdown begins, so nothing gets half-closed twice.</summary>
    public static bool Exiting { get; private set; }

    public static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Because this is async void, failures after the first await are only reported by the
    /// try/catch below.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The Local\ prefix scopes the name to the logon session, so `first` is false only when
        // this session already runs ToteFlow.
        single = new Mutex(true, @"Local\ToteFlow.SingleInstance", out var first);
        if (!first)
        {
            // A second launch just brings the running tote forward and quits.
            try { EventWaitHandle.OpenExisting(@"Local\ToteFlow.Activate").Set(); } catch { }
            Shutdown();
            return;
        }

        // AutoReset means each Set from a second launch wakes the listener exactly once.
        activate = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ToteFlow.Activate");
        new Thread(() =>
        {
            // WaitOne blocks the background thread, and Dispatcher.Invoke runs FocusMain on the UI
            // thread, where windows can be touched.
            while (activate.WaitOne())
                Dispatcher.Invoke(FocusMain);
        })
        { IsBackground = true, Name = "ToteFlow activate" }.Start();

        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Write("Unexpected error (ToteFlow keeps running): " + ex.Exception);
            // Marking the exception handled stops WPF from ending the process.
            ex.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => Log.Write("Unexpected error: " + ex.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            Log.Write("Background error: " + ex.Exception);
            // SetObserved keeps a faulted, never-awaited task from escalating.
            ex.SetObserved();
        };

        var splash = new SplashWindow();
        splash.Show();

        try
        {
            Paths = AppPaths.Resolve();
            Log.Init(Paths.LogDir);
            Log.Write($"ToteFlow {Version} starting" + (Paths.Portable ? " (portable)" : ""));

            Settings = ShellSettings.Load(Paths.ShellFile);
            // Passing --local turns LAN off for this run only, without changing the saved setting.
            var lan = Settings.Lan && !e.Args.Contains("--local");
            var portArg = Array.IndexOf(e.Args, "--port");
            // With "--port 8090" the port is 8090. When the value is missing or is "abc",
            // Settings.Port is used instead.
            port = portArg >= 0 && portArg + 1 < e.Args.Length && int.TryParse(e.Args[portArg + 1], out var cliPort) ? cliPort : Settings.Port;

            splash.Step("Checking the display engine…", 0.12);
            string? runtime;
            // A missing runtime throws, and that is treated the same as a null version string.
            try { runtime = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch (WebView2RuntimeNotFoundException) { runtime = null; }
            if (runtime == null)
            {
                splash.Close();
                ToteDialog.Ask(null, "ToteFlow needs Microsoft Edge WebView2",
                    "WebView2 draws ToteFlow's screens and is part of Windows 10 and 11, but it is missing on this PC.\n\n" +
                    "Install the \"Evergreen\" WebView2 Runtime from microsoft.com/edge/webview2, then start ToteFlow again.",
                    "Close", null, false);
                Shutdown(1);
                return;
            }

            splash.Step("Getting the race videos folder ready…", 0.25);
            // Seeding runs on the thread pool so the splash keeps repainting.
            await Task.Run(Paths.SeedMedia);

            splash.Step("Opening the tote database…", 0.45);
            Server = await StartServer(lan);

            splash.Step("Preparing the screens…", 0.7);
            var browserArgs = "--kiosk-printing --autoplay-policy=no-user-gesture-required --disable-features=Translate";
            // The port is only accepted above 1024. With 9222 the flag is added, while an unset
            // value or 80 is ignored.
            if (int.TryParse(Environment.GetEnvironmentVariable("TOTEFLOW_DEBUG_PORT"), out var debugPort) && debugPort > 1024)
                browserArgs += " --remote-debugging-port=" + debugPort;
            // A null browser folder selects the installed runtime, and browser profile data goes
            // under Paths.WebViewData.
            WebEnv = await CoreWebView2Environment.CreateAsync(null, Paths.WebViewData, new CoreWebView2EnvironmentOptions(browserArgs));

            splash.Step("Loading the tote…", 0.88);
            var main = new MainWindow();
            MainWindow = main;
            // The window is shown transparent so InitAsync has a real window to load into, and it
            // fades in over 260 ms once it is ready.
            main.Opacity = 0;
            main.Show();
            await main.InitAsync();

            splash.Step("Ready", 1.0);
            await Task.Delay(220);
            main.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
            splash.FadeAndClose();
            main.Activate();

            Updater = new Updater(Settings);
            Updater.Offered += _ => UpdateWindow.Open(Updater, false);
            main.HookUpdater(Updater);

            // On logoff or shutdown the updater is told first, then ExitApp(false) runs, which may
            // also install a pending update.
            SessionEnding += (_, _) => { Updater.SessionEnding(); ExitApp(false); };
        }
        catch (Exception ex)
        {
            Log.Write("Startup failed: " + ex);
            try { splash.Close(); } catch { }
            ToteDialog.Ask(null, "ToteFlow couldn't start",
                ex.Message + (Paths != null ? "\n\nDetails are in " + Paths.LogDir : ""),
                "Close", null, false);
            // This releases the port if the server was already started before the failure.
            try { if (Server != null) await Server.StopAsync(); } catch { }
            Shutdown(1);
        }
    }

    static async Task<ToteServer> StartServer(bool lan)
    {
        // Reads Paths and the port field, so both must be set before this is called.
        var s = new ToteServer(new ToteServerOptions
        {
            PublicDir = Paths.PublicDir,
            DataDir = Paths.DataDir,
            MediaDir = Paths.MediaDir,
            Port = port,
            Lan = lan,
            Version = Version,
        });
        s.Log += Log.Write;
        await s.StartAsync();
        return s;
    }

    /// <summary>Switches phones on and off, which means restarting the server (a port is either exposed or not). The queue and stats survive.</summary>
    public static async Task SwitchPhones(bool lan)
    {
        var owner = Current.MainWindow;
        var answer = ToteDialog.Ask(owner,
            lan ? "Switch phones on?" : "Switch phones off?",
            lan
                ? "Tills, tablets and phones on the same Wi-Fi will be able to connect. If Windows asks, allow ToteFlow on Private networks.\n\nThe tote server restarts for a moment; every sale is kept and the screens reconnect by themselves."
                : "Only this PC will be able to use the tote. Tablets and phones disconnect, and guests' result pages stop updating.\n\nThe tote server restarts for a moment; every sale is kept.",
            lan ? "Switch phones on" : "Switch phones off", "Cancel", false);
        if (!answer) return;

        try
        {
            // The old server must stop first because the new one binds the same port. Settings are
            // saved only after the new server starts, so a failed restart leaves the saved choice
            // unchanged.
            await Server!.StopAsync();
            Server = await StartServer(lan);
            Settings.Lan = lan;
            Settings.Save();
            ((MainWindow)owner!).Reconnect();
            // ToList takes a snapshot so windows removing themselves from the map don't break the
            // loop.
            foreach (var w in windows.Values.ToList()) w.Reconnect();
        }
        catch (Exception ex)
        {
            Log.Write("Restart failed: " + ex);
            ToteDialog.Ask(owner, "The tote server didn't restart",
                ex.Message + "\n\nClose ToteFlow and start it again. Every sale is saved.",
                "OK", null, false);
        }
    }

    /// <summary>Opens a guest result screen or the manual in a window of its own, reusing it if that screen is already open.</summary>
    public static void OpenWebWindow(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // "/manual…" maps to the manual window, and anything else, such as "/display?race=3", maps
        // to the display window.
        var kind = path.StartsWith("/manual") ? "manual" : "display";
        if (kind == "display" && path.Contains("preview=1"))
            return; // the result preview never gets a window of its own
        // A window that has already been closed reports IsLoaded false, so a new one is created
        // instead.
        if (windows.TryGetValue(kind, out var existing) && existing.IsLoaded)
        {
            existing.Show(path);
            return;
        }
        var w = new WebWindow(kind, path);
        windows[kind] = w;
        // The entry is removed only if it still points at this window, so a newer window
        // registered under the same kind stays tracked.
        w.Closed += (_, _) => { if (windows.TryGetValue(kind, out var cur) && cur == w) windows.Remove(kind); };
        w.Show();
    }

    public static void FocusMain()
    {
        var w = Current?.MainWindow;
        if (w == null) return;
        if (w.WindowState == WindowState.Minimized)
            w.WindowState = Settings?.MainMaximized == true ? WindowState.Maximized : WindowState.Normal;
        w.Show();
        w.Activate();
        Native.BringToFront(w);
    }

    // --- closing ---

    /// <summary>Closing closes the app: stop the server, close the screens, exit.</summary>
    public static async void ExitApp(bool force = false)
    {
        // The guard exists because SessionEnding and window closing can both call this.
        if (Exiting) return;
        Exiting = true;
        Log.Write("ToteFlow closing");

        // A forced exit skips installing a pending update.
        if (!force) { try { Updater?.InstallOnExit(); } catch (Exception e) { Log.Write("Update on close: " + e.Message); } }
        Settings?.Save();

        // ToList is needed because each Close raises Closed, which removes the window from the
        // map.
        foreach (var w in windows.Values.ToList())
            try { w.Close(); } catch { }
        // Hiding the main window first makes the app look closed while the server stops.
        try { Current.MainWindow?.Hide(); } catch { }

        try { if (Server != null) await Server.StopAsync(); }
        catch (Exception e) { Log.Write("Stop: " + e.Message); }

        // Shutdown runs only after the server has stopped, or after its failure has been logged.
        Current.Shutdown();
    }
}
