/*
 * Hosts the tote page in a WebView2 under a custom title bar with a phones chip, an event label, a
 * race pill and an update chip. The constructor wires window-state and F11 handling, and InitAsync
 * loads the local server page and then starts a one-second timer. Each timer tick calls
 * RefreshStatus, which reads the server and its store to redraw the chips. Updater events refresh
 * the update chip and post a JSON status message to the page. The fullscreen flag is shared by
 * ToggleFullscreen and FitToState. Closing is cancelled and goes through App.ExitApp, with a
 * confirmation first when a race is open or any ticket exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using ToteFlow.Engine;
using ToteFlow.Shell;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Shape = System.Windows.Shapes.Shape;

namespace ToteFlow;

/// <summary>The tote itself: toolbar + the WebView pointed at our own server.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Drives RefreshStatus once a second; it is started only after InitAsync's first load, and
    /// Copy pauses it briefly.
    /// </summary>
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Read by FitToState: while true it applies no overhang margin and does not save the maximised
    /// setting.
    /// </summary>
    private bool fullscreen;
    private WindowState stateBeforeFullscreen;

    public MainWindow()
    {
        InitializeComponent();
        // Opaque dark colour shown wherever the page has not painted.
        Web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0xFF, 0x08, 0x14, 0x0F);
        if (App.Settings.MainMaximized) WindowState = WindowState.Maximized;
        StateChanged += (_, _) => FitToState();
        // FitToState also runs here so that a window maximised from settings in the constructor
        // gets its margin and button glyph.
        SourceInitialized += (_, _) => FitToState();
        // Handled in the tunnelling preview so that F11 never reaches the focused control as a
        // normal key press.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.F11) { e.Handled = true; ToggleFullscreen(); } };
        statusTimer.Tick += (_, _) => RefreshStatus();
    }

    /// <summary>Open the local tote page and wait (up to 8 seconds) for the first load to finish.</summary>
    public async System.Threading.Tasks.Task InitAsync()
    {
        await WebHost.Init(Web, this);

        // Completed by the first NavigationCompleted. TrySetResult is used because the handler
        // stays attached and fires again on every later navigation.
        var first = new System.Threading.Tasks.TaskCompletionSource();
        Web.NavigationCompleted += (_, _) => first.TrySetResult();
        // Runs on every navigation, including reloads from Reconnect, so a freshly loaded page is
        // told the update status again.
        Web.NavigationCompleted += (_, _) =>
        {
            if (App.Updater != null) PostUpdateStatus(App.Updater);
        };
        Web.CoreWebView2.Navigate(App.Server.LocalUrl);
        // Waits for whichever comes first, the first load or 8 seconds, so a slow or failed load
        // still lets the status refresh and the timer start.
        await System.Threading.Tasks.Task.WhenAny(first.Task, System.Threading.Tasks.Task.Delay(8000));

        RefreshStatus();
        statusTimer.Start();
    }

    /// <summary>Reload the page (updated assets, new settings) without losing the screen.</summary>
    public void Reconnect()
    {
        var path = "/";
        try { path = new Uri(Web.Source.ToString()).PathAndQuery; } catch { }
        Web.CoreWebView2.Navigate(App.Server.LocalUrl.TrimEnd('/') + path);
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        var server = App.Server;
        // Nothing is shown until the server exists.
        if (server is null) return;

        if (server.Lan)
        {
            // Only the first LAN address is shown. With none, the dot turns saffron because phones
            // have nowhere to connect.
            var lan = server.LanAddresses().FirstOrDefault();
            PhonesDot.Fill = (System.Windows.Media.Brush)FindResource(lan is null ? "SaffronBrush" : "WinGreenBrush");
            PhonesText.Text = lan is null ? "Phones on · no network" : $"Phones on · {lan}";
            PhonesChip.ToolTip = lan is null
                ? "Connect this PC to the venue Wi-Fi so phones can find it"
                : $"Staff phones: https://{lan}:{server.HttpsPort}/\nGuests: http://{lan}:{server.Port}/live";
        }
        else
        {
            PhonesDot.Fill = (System.Windows.Media.Brush)FindResource("SageBrush");
            PhonesText.Text = "This PC only";
            PhonesChip.ToolTip = "Phones and tablets can't connect. Click to switch them on.";
        }

        // Any store failure is swallowed, and the event and race labels keep whatever they showed
        // last.
        try
        {
            var store = server.Store;
            var ev = store.EventSettings();
            // Empty parts are dropped so no separator dangles. A name of "Spring Meet" with an
            // empty venue shows just "Spring Meet".
            EventLabel.Text = string.Join("  ·  ",
                new[] { Js.Or(ev["name"]), Js.Or(ev["venue"]) }.Where(s => s != ""));

            // The featured race id counts only when it is a JSON string. Otherwise the first open
            // race is used instead.
            var featured = store.GetSetting("featuredRaceId") is JsonValue v && v.GetValueKind() == JsonValueKind.String
                ? v.GetValue<string>() : null;
            var races = store.Races();
            var r = races.FirstOrDefault(x => x.Id == featured) ?? races.FirstOrDefault(x => x.Status == "open");
            // The early return also skips the colour updates below.
            if (r is null) { RacePill.Visibility = Visibility.Collapsed; return; }

            string text, bg, fg;
            var now = Js.Now();
            // Abandoned wins over any status. Next comes an open race with a future close time,
            // which gets a countdown. The plain status cases follow.
            if (r.Abandoned) { text = $"Race {r.Number} · abandoned"; bg = "#2EEF4F4A"; fg = "#FF8F86"; }
            else if (r.Status == "open" && r.ClosesAt is { } c && c > now)
            {
                // Times are milliseconds. For example, c - now = 125000 gives "closes in 2:05".
                // Minutes are truncated and not wrapped, so 75 minutes left shows "75:00".
                var left = TimeSpan.FromMilliseconds(c - now);
                text = $"Race {r.Number} · closes in {(int)left.TotalMinutes}:{left.Seconds:00}";
                bg = "#FFB21A"; fg = "#1F1400";
            }
            else switch (r.Status)
            {
                case "open": text = $"Race {r.Number} · tote open"; bg = "#263CCF7F"; fg = "#3CCF7F"; break;
                case "closed": text = $"Race {r.Number} · tote closed"; bg = "#2EFF8A3D"; fg = "#FF8A3D"; break;
                case "resulted": text = $"Race {r.Number} · result in"; bg = "#24FFB21A"; fg = "#FFCB5C"; break;
                default: text = $"Race {r.Number} · on sale soon"; bg = "#1AEDF3EC"; fg = "#8FA79A"; break;
            }
            RaceLabel.Text = text;
            // Eight-digit colours carry alpha first, which makes most pill backgrounds translucent
            // over the toolbar.
            RacePill.Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(bg)!;
            RaceLabel.Foreground = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(fg)!;
            RacePill.Visibility = Visibility.Visible;
        }
        catch { }
    }

    /// <summary>Hooked up once the updater exists (it can't exist at window construction).</summary>
    public void HookUpdater(Updater u)
    {
        // Every updater change redraws the chip and re-posts the status to the page.
        u.Changed += () => ShowUpdate(u);
        // Just after an update the chip says so for 15 seconds; then it goes, and ShowUpdate shows
        // it again only for an update that is waiting.
        if (u.JustUpdated)
        {
            UpdateText.Text = "Updated to " + Updater.Current;
            UpdateChip.Visibility = Visibility.Visible;
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            t.Tick += (_, _) => { t.Stop(); UpdateChip.Visibility = Visibility.Collapsed; ShowUpdate(u); };
            t.Start();
        }
        ShowUpdate(u);
    }

    private void ShowUpdate(Updater u)
    {
        // Release is dereferenced in the Ready and available phases, so Waiting is relied on to
        // mean a release is known.
        if (u.Waiting)
        {
            UpdateText.Text = u.Phase switch
            {
                UpdatePhase.Downloading => $"Downloading update {u.Progress:0%}",
                UpdatePhase.Ready => "Update ready · " + u.Release!.Version,
                _ => "Update available · " + u.Release!.Version
            };
            UpdateChip.ToolTip = u.Status;
            UpdateChip.Visibility = Visibility.Visible;
        }
        else if (!u.JustUpdated || UpdateText.Text.StartsWith("Update ") || UpdateText.Text.StartsWith("Downloading"))
        {
            UpdateChip.Visibility = Visibility.Collapsed;
        }
        PostUpdateStatus(u);
    }

    /// <summary>Tell the page how updates stand.</summary>
    public void PostUpdateStatus(Updater u)
    {
        // Before the WebView core is ready there is nowhere to post. The NavigationCompleted
        // handler in InitAsync sends the status later.
        if (Web.CoreWebView2 is null) return;
        var text = u.Phase is UpdatePhase.Idle
            ? "Updates from GarveRia.com: checked when ToteFlow starts and every 6 hours."
            : u.Phase is UpdatePhase.Checking ? "Checking GarveRia.com…"
            : u.Status;
        var msg = JsonSerializer.Serialize(new
        {
            type = "updateStatus",
            text,
            waiting = u.Waiting,
            current = Updater.Current.ToString()
        });
        // A failed post is ignored; the next change or navigation sends the status again.
        try { Web.CoreWebView2.PostWebMessageAsJson(msg); } catch { }
    }

    private void OnUpdateChip(object s, RoutedEventArgs e) => UpdateWindow.Open(App.Updater);

    private void OnTv(object s, RoutedEventArgs e) => App.OpenWebWindow("/display");
    private void OnManual(object s, RoutedEventArgs e) => App.OpenWebWindow("/manual.html");

    // ---------- Phones ----------

    private void OnPhones(object s, RoutedEventArgs e)
    {
        var server = App.Server;
        // The menu is rebuilt on every click, so its addresses and on/off choice reflect the
        // current server state.
        var menu = new ContextMenu { PlacementTarget = PhonesChip, Placement = PlacementMode.Bottom, VerticalOffset = 6 };

        if (server.Lan)
        {
            var lan = server.LanAddresses().FirstOrDefault();
            if (lan is null)
                Item(menu, "No network found", "Connect this PC to the venue Wi-Fi or router; phones join the same network.", null, enabled: false);
            else
            {
                var staff = (server.HttpsOn ? "https://" : "http://") + lan + ":" + (server.HttpsOn ? server.HttpsPort : server.Port) + "/";
                var guests = "http://" + lan + ":" + server.Port + "/live";
                Item(menu, "Copy the staff address", staff + "  (tills, tablets and phone scanning)", () => Copy(staff));
                Item(menu, "Copy the guest page address", guests + "  (results, odds and ticket checks)", () => Copy(guests));
            }
            menu.Items.Add(new Separator());
            Item(menu, "Switch phones off", "Only this PC can use the tote. The tote server restarts; this screen reconnects by itself.",
                () => App.SwitchPhones(false));
        }
        else
        {
            Item(menu, "Switch phones on", "Let tills, tablets and phones on the same Wi-Fi connect. Windows may ask to allow ToteFlow through the firewall.",
                () => App.SwitchPhones(true));
        }

        menu.Items.Add(new Separator());
        Item(menu, "Open the data folder", App.Paths.DataDir, () => Explore(App.Paths.DataDir));
        Item(menu, "Open the race videos folder", App.Paths.MediaDir, () => Explore(App.Paths.MediaDir));
        menu.IsOpen = true;
    }

    private MenuItem Item(ContextMenu menu, string header, string sub, System.Action? act, bool enabled = true)
    {
        // The second line of text is kept in Tag. A null action leaves the item with no click
        // handler.
        var item = new MenuItem { Header = header, Tag = sub, IsEnabled = enabled };
        if (act != null) item.Click += (_, _) => act();
        menu.Items.Add(item);
        return item;
    }

    private void Copy(string text)
    {
        // The clipboard can throw when another process holds it. In that case no "Copied" message
        // is shown.
        try { System.Windows.Clipboard.SetText(text); } catch { return; }
        PhonesText.Text = "Copied to the clipboard";
        // The status timer is paused so its next tick cannot overwrite the "Copied" message. After
        // 1.6 seconds it restarts with an immediate refresh.
        statusTimer.Stop();
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
        t.Tick += (_, _) => { t.Stop(); statusTimer.Start(); RefreshStatus(); };
        t.Start();
    }

    private static void Explore(string dir)
    {
        // The folder is created first so Explorer opens it even on first use. The path is quoted
        // because it may contain spaces.
        try { Directory.CreateDirectory(dir); Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"")); }
        catch { }
    }

    // ---------- title bar ----------

    private void OnMinimise(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaximise(object s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void OnClose(object s, RoutedEventArgs e) => Close();
    private void OnFullscreen(object s, RoutedEventArgs e) => ToggleFullscreen();

    /// <summary>
    /// Keep the edges inside the screen: maximised, the window overhangs its screen,
    /// so the content is pulled in by that overhang. Also remembers the maximised state.
    /// </summary>
    private void FitToState()
    {
        // The inset is applied only when maximised outside fullscreen. Fullscreen places the
        // window exactly on the monitor bounds with no margin.
        Root.Margin = WindowState == WindowState.Maximized && !fullscreen
            ? Native.MaximisedOverhang(this)
            : new Thickness(0);
        // The button glyph switches between two icon codes for the maximised and normal states.
        MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        // The setting is not saved while fullscreen or minimised, so it keeps the last
        // normal-or-maximised choice.
        if (!fullscreen && WindowState != WindowState.Minimized)
            App.Settings.MainMaximized = WindowState == WindowState.Maximized;
    }

    /// <summary>F11 / full screen: the page covers the whole monitor, title bar hidden.</summary>
    private void ToggleFullscreen()
    {
        if (!fullscreen)
        {
            // State and flag are set before WindowState changes, because that change raises
            // StateChanged. FitToState must then already see fullscreen as true.
            stateBeforeFullscreen = WindowState;
            fullscreen = true;
            TitleRow.Height = new GridLength(0);
            WindowChrome.GetWindowChrome(this).CaptionHeight = 0;
            // The window is made Normal before Native.Place sizes it to the full monitor bounds.
            WindowState = WindowState.Normal;
            Native.Place(this, Native.MonitorOf(this).Bounds);   // cover the whole monitor, taskbar hidden
            Root.Margin = new Thickness(0);
        }
        else
        {
            // The flag is cleared first so the StateChanged raised below lets FitToState apply the
            // margin and save the setting again.
            fullscreen = false;
            TitleRow.Height = new GridLength(40);
            WindowChrome.GetWindowChrome(this).CaptionHeight = 40;
            // The window is restored to 85% of the work area and centred. A 1920×1040 work area
            // gives 1632×884.
            Native.Place(this, Native.Centered(Native.MonitorOf(this).Work, (int)(Native.MonitorOf(this).Work.Width * 0.85), (int)(Native.MonitorOf(this).Work.Height * 0.85)));
            WindowState = stateBeforeFullscreen == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
            // Called directly because going from Normal back to Normal raises no StateChanged.
            FitToState();
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // A close already started by App.ExitApp goes through unhindered.
        if (App.Exiting) { base.OnClosing(e); return; }
        // Every user close is cancelled here. The app then quits, if at all, through App.ExitApp.
        e.Cancel = true;

        bool racing = false; Race? open = null;
        try
        {
            var store = App.Server.Store;
            open = store.Races().FirstOrDefault(r => r.Status == "open");
            // Even one ticket in the table counts as racing and triggers the question.
            racing = Convert.ToInt64(store.Scalar("SELECT COUNT(*) FROM tickets")) > 0;
        }
        catch { }

        // With no open race and no tickets, or if the store could not be read, the app exits
        // without asking.
        if (open is null && !racing) { App.ExitApp(); return; }   // nothing to lose, no question

        var body = open != null
            ? $"Race {open.Number}'s tote is still open. Closing ToteFlow stops ticket sales on every till and phone, and the TV display. Every ticket sold so far is saved."
            : "Tills, phones and the TV display connected to this PC stop working until ToteFlow is started again. Every ticket and result is saved.";
        // The last argument tells the dialog whether a race is still open.
        if (ToteDialog.Ask(this, "Close ToteFlow?", body, "Close ToteFlow", "Keep running", open != null))
            App.ExitApp();
    }
}
