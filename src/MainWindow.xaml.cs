/*
 * Hosts the page in WebView2 and stands between it and the machine. Navigation is limited to
 * StationOrigins; any other address is cancelled and handed to the OS shell, and messages from
 * other sources are ignored. Each page message is tried in turn as a theme, then a smoke reply,
 * then a bridge call to ScannerService, and replies and scanner events go back as JSON. When a
 * load fails because the page cannot be reached, the Offline panel covers the engine and the
 * failed address is kept for a retry by button or when the network returns.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using ScanStation.Bridge;
using ScanStation.Frame;
using ScanStation.Scanning;
using ScanStation.Updates;
using System.Windows.Media;

namespace ScanStation;

/// <summary>
/// The window: the page fills it, a network failure gets the station's
/// own screen instead of the engine's, and the OS skin follows the
/// page — its light or its dark, decided by its background.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The failures that mean the page itself is not there to be
    /// loaded, as against refused or not trusted. Those happen while
    /// the machine still has a connection and the page can explain
    /// them, so they stay the engine's.
    /// </summary>
    static readonly HashSet<CoreWebView2WebErrorStatus> Unreachable =
    [
        CoreWebView2WebErrorStatus.ConnectionAborted,
        CoreWebView2WebErrorStatus.ConnectionReset,
        CoreWebView2WebErrorStatus.Disconnected,
        CoreWebView2WebErrorStatus.CannotConnect,
        CoreWebView2WebErrorStatus.HostNameNotResolved,
        CoreWebView2WebErrorStatus.Timeout,
        CoreWebView2WebErrorStatus.ServerUnreachable,
    ];

    /// <summary>
    /// The last page theme is saved here and read back at start, so the frame has the page's
    /// colours before the page loads.
    /// </summary>
    readonly string _themePath = StationTheme.DefaultPath;
    readonly Uri _start;
    readonly bool _allowLocal;
    readonly string? _smokeReport;
    readonly ScannerService _scanner;
    readonly StationUpdater _updater;

    /// <summary>
    /// The theme currently shown. Incoming themes are compared with it, so an unchanged theme is
    /// neither applied nor saved again.
    /// </summary>
    StationTheme _theme;
    /// <summary>
    /// Set only when a failure shows the offline panel. While null, a retry goes to the start
    /// address.
    /// </summary>
    string? _retryUrl;
    /// <summary>
    /// Makes the smoke probe run on the first completed navigation only, because
    /// NavigationCompleted fires for every later one as well.
    /// </summary>
    bool _smokeStarted;
    /// <summary>
    /// The page's JSON description from the probe, held until the round-trip reply arrives and is
    /// written beside it.
    /// </summary>
    string? _smokeShape;

    public MainWindow(Uri start, bool allowLocal, string? smokeReport)
    {
        InitializeComponent();
        _start = start;
        _allowLocal = allowLocal;
        _smokeReport = smokeReport;

        _scanner = new ScannerService(ScanBackup.Default());
        // Post touches the WebView2 control, which belongs to the UI thread, so each event is sent
        // through the dispatcher.
        _scanner.Event += e => Dispatcher.InvokeAsync(() => Post(BridgeProtocol.Event(e)));

        _updater = new StationUpdater(start, allowLocal);

        _theme = StationTheme.Load(_themePath);
        // Applied before the window is shown, so its first frame has the saved colours.
        ApplyTheme(_theme);

        // Repeated once the native window exists, because the ApplyTheme call above runs during
        // construction, before SourceInitialized.
        SourceInitialized += (_, _) => TitleBar.Apply(this, _theme);
        Loaded += async (_, _) => await InitAsync();

        // Unsubscribed on Closed because NetworkChange is static and would otherwise keep calling
        // into this window after it closes.
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        Closed += (_, _) =>
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            _scanner.Dispose();
            // After the scanner and however it left: there is no
            // scanning left, so it is idle for as long as the next run
            // takes. A smoke run has to end with the file it was asked
            // for, not with a window waiting to restart itself.
            if (_smokeReport is null) _updater.ApplyOnClose();
        };
    }

    /// <summary>
    /// Makes the chrome the page's: the title bar's background and the
    /// frame's colors, and with it the caption box's own marks under
    /// Windows 10, whose symbols are drawn between the two. Called at
    /// startup and whenever the page's theme changes.
    /// </summary>
    void ApplyTheme(StationTheme theme)
    {
        // Stored first so that SourceInitialized and later theme comparisons see the same theme.
        _theme = theme;
        TitleBar.Apply(this, theme);
        var page = new SolidColorBrush(theme.Page.Media);
        var ink = new SolidColorBrush(theme.Ink.Media);
        Background = page;
        Offline.Background = page;
        OfflineTitle.Foreground = ink;
        OfflineBody.Foreground  = ink;
        TryAgain.Background = new SolidColorBrush(theme.Accent.Media);
        TryAgain.Foreground = new SolidColorBrush(theme.AccentInk.Media);
        // The engine's own background takes the page colour, so nothing in a different colour
        // shows before the page paints.
        Web.DefaultBackgroundColor = theme.Page.Drawing;
    }

    async Task InitAsync()
    {
        try
        {
            // Under the user's local application data, not
            // CoreWebView2Environment's default of beside the executable:
            // the program folder is the uninstaller's to own and remove,
            // and the engine's cache inside it is not its to delete or to
            // be deleted by.
            string profile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QuavoVan", "ScanStation", "WebView2");
            // A null browser folder selects the installed runtime. If no runtime is found, the
            // catch below closes the window.
            var environment = await CoreWebView2Environment.CreateAsync(
                null, profile, new CoreWebView2EnvironmentOptions
                {
                    // Follow Windows from the first paint, as the
                    // window's skin does.
                    ScrollBarStyle = CoreWebView2ScrollbarStyle.FluentOverlay,
                });
            await Web.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(
                this,
                "Scan Station needs Microsoft Edge WebView2. Windows 11 has it; on this computer it is missing. Install it from https://go.microsoft.com/fwlink/p/?LinkId=2124703, then open Scan Station again.",
                "Scan Station");
            // Return stops the rest of setup, which needs a CoreWebView2 that was never created.
            Close();
            return;
        }

        var core = Web.CoreWebView2;

        // The engine is the engine, not a browser: no inspector on
        // shipping builds, no status text, and no pages of its own. A
        // new-window request is what a link with target="_blank"
        // becomes; it goes where the link says to go.
        core.Settings.AreDevToolsEnabled = _allowLocal;
        core.Settings.IsStatusBarEnabled = false;

        // Attached before the first Navigate, so the start page is itself checked, watched for
        // failure and able to send messages.
        core.NavigationStarting += OnNavigationStarting;
        core.NewWindowRequested += OnNewWindowRequested;
        core.WebMessageReceived += OnWebMessageReceived;
        core.NavigationCompleted += OnNavigationCompleted;

        // The page is the product; the engine's menu is not its
        // affordance, and "Reload" is not a useful thing to offer a
        // station operator. The inspector stays where it was allowed to
        // be, for whoever is allowed to pull the page apart.
        if (!_allowLocal)
            core.ContextMenuRequested += OnContextMenuRequested;

        // A second subscriber to NavigationCompleted. OnNavigationCompleted still runs and handles
        // the offline screen.
        if (_smokeReport is not null)
            core.NavigationCompleted += OnSmokeNavigationCompleted;

        // Registered before Navigate, so the bridge script runs in the start page and in every
        // later document, before their own scripts. It is given the allowed origins.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            BridgeShim.Build(StationOrigins.Allowed(_allowLocal)));

        core.Navigate(_start.ToString());
        // A smoke run neither checks for updates nor applies them on close.
        if (_smokeReport is null) _updater.CheckAsync();
    }

    void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (StationOrigins.IsAllowed(e.Uri, _allowLocal))
        {
            // A page that points the engine elsewhere ends the feed the
            // browser started.
            _scanner.Stop();
            return;
        }

        // Cancelled in the engine and offered to the OS instead. OpenOutside decides which schemes
        // may leave.
        e.Cancel = true;
        OpenOutside(e.Uri);
    }

    void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled is set in every case, so no popup window is ever created. Allowed targets
        // replace the current page and all others go to OpenOutside.
        e.Handled = true;
        if (StationOrigins.IsAllowed(e.Uri, _allowLocal)) Web.CoreWebView2.Navigate(e.Uri);
        else OpenOutside(e.Uri);
    }

    void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            ShowOffline(false);
            return;
        }
        // Any other failure status leaves the engine's own error page showing.
        if (!Unreachable.Contains(e.WebErrorStatus)) return;

        // A subframe that cannot load is that element's trouble, and
        // where an embedded page puts its own error it stays there.
        string failed = Web.CoreWebView2.Source;
        // For example, if an allowed page times out, a retry reloads that page. If Source lies
        // outside the allowed origins, the retry goes back to the start address.
        _retryUrl = StationOrigins.IsAllowed(failed, _allowLocal) ? failed : _start.ToString();
        ShowOffline(true);
    }

    void ShowOffline(bool offline)
    {
        Offline.Visibility = offline ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the WebView2 in layout, so it keeps its size while
        // the panel covers it.
        Web.Visibility    = offline ? Visibility.Hidden  : Visibility.Visible;
    }

    void OnTryAgain(object sender, RoutedEventArgs e) => Retry();

    void Retry()
    {
        // CoreWebView2 is null until InitAsync creates it, and stays null if the runtime was
        // missing.
        if (Web.CoreWebView2 is null) return;
        // If the load fails again, OnNavigationCompleted shows the panel again.
        ShowOffline(false);
        Web.CoreWebView2.Navigate(_retryUrl ?? _start.ToString());
    }

    /// <summary>
    /// Trying again on its own is what a station wants when its network
    /// comes back: no one is at the screen to ask. A page that published
    /// its own error is left alone, because what it printed after trying
    /// rather than before is an answer and not a standby.
    /// </summary>
    void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (!e.IsAvailable) return;
        // NetworkChange raises this event off the UI thread, so the visibility check and the retry
        // run on the dispatcher.
        Dispatcher.InvokeAsync(() =>
        {
            if (Offline.Visibility == Visibility.Visible) Retry();
        });
    }

    void OnContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        var items = e.MenuItems;
        // The filter is given each item's name and whether it is a separator, and returns the
        // indexes to keep.
        var keep = ContextMenuFilter.Keep(items.Select(i => (i.Name, i.Kind == CoreWebView2ContextMenuItemKind.Separator)).ToList());
        // Removing from the end keeps the returned indexes valid for the items not yet visited.
        for (int i = items.Count - 1; i >= 0; i--)
            if (!keep.Contains(i)) items.RemoveAt(i);
        // With nothing left, Handled suppresses the menu instead of showing an empty one.
        if (items.Count == 0) e.Handled = true;
    }

    async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from outside the allowed origins are dropped without a reply.
        if (!StationOrigins.IsAllowed(e.Source, _allowLocal)) return;
        string json = e.WebMessageAsJson;

        // Order matters: any JSON object with a theme key is used here and never reaches the
        // bridge parser.
        if (TryTheme(json)) return;

        // Smoke messages are recognised only during a smoke run. Otherwise they fall through to
        // ParseRequest.
        if (_smokeReport is not null && TrySmokeReply(json)) return;

        var request = BridgeProtocol.ParseRequest(json);
        if (request is null) return;

        try
        {
            switch (request.Method)
            {
                case "listScanners":
                {
                    // The await resumes on the UI thread, so Post below runs on the dispatcher.
                    var scanners = await _scanner.ListAsync();
                    Post(BridgeProtocol.Reply(request.Id, scanners));
                    break;
                }
                case "start":
                {
                    var (scannerId, discipline) = BridgeProtocol.StartParams(request.Params);
                    bool started = _scanner.Start(scannerId, discipline, out string? message);
                    // A refused start becomes an error that carries the scanner's message, or a
                    // general one when the scanner gives none.
                    Post(started
                        ? BridgeProtocol.Reply(request.Id, null)
                        : BridgeProtocol.Error(request.Id, message ?? "The scanner could not start."));
                    break;
                }
                case "stop":
                    _scanner.Stop();
                    Post(BridgeProtocol.Reply(request.Id, null));
                    break;
                default:
                    // Unknown methods still get an error reply, so the page is not left waiting on
                    // that id.
                    Post(BridgeProtocol.Error(request.Id, $"Unknown call: {request.Method}"));
                    break;
            }
        }
        catch (Exception ex)
        {
            // An exception from a scanner call or from parameter parsing becomes an error reply
            // for the same id, so it does not escape this async void handler.
            Post(BridgeProtocol.Error(request.Id, ex.Message));
        }
    }

    /// <summary>
    /// Carries the page's own colors into the chrome. The page says
    /// what it is, at startup and when it changes, and a changed theme
    /// is saved so the frame wears it from the next start.
    /// </summary>
    bool TryTheme(string json)
    {
        JsonNode? root;
        // Text that is not JSON is not a theme and is left to the later parsers.
        try { root = JsonNode.Parse(json); } catch (JsonException) { return false; }
        if (root is not JsonObject obj || !obj.ContainsKey("theme")) return false;

        // A theme value that From cannot read is still treated as a theme message: true is
        // returned and nothing changes.
        var theme = StationTheme.From(obj["theme"]);
        if (theme is not null && theme != _theme)
        {
            ApplyTheme(theme);
            // Saved only on change, so repeated identical themes do not rewrite the file.
            theme.Save(_themePath);
        }
        return true;
    }

    /// <summary>
    /// Messages posted before the engine exists are dropped.
    /// </summary>
    void Post(string json) => Web.CoreWebView2?.PostWebMessageAsJson(json);

    static void OpenOutside(string url)
    {
        // Relative or malformed addresses are ignored.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        // Only what the shell handles as intentional navigation. A
        // custom scheme means the page is handing off to something the
        // operator did not see coming.
        if (uri.Scheme is not "https" and not "http" and not "mailto") return;
        // UseShellExecute hands the address to the default handler for its scheme, such as the
        // browser or the mail client.
        Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }

    /// <summary>
    /// The verification mode: the page, loaded the way the product loads
    /// it, proves the bridge is there and got the engine's answer, then
    /// the run writes what it saw and the window leaves on its own.
    /// </summary>
    async void OnSmokeNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Set before the first await, so a navigation that completes while the probe runs does not
        // start a second probe.
        if (_smokeStarted) return;
        _smokeStarted = true;

        var core = Web.CoreWebView2;
        // The script returns a JSON string, and ExecuteScriptAsync encodes that result as JSON
        // again, so it is decoded once to a string below.
        string page = await core.ExecuteScriptAsync(
            "JSON.stringify({ origin: location.origin, bridge: typeof window.marksmanScanStation, version: window.marksmanScanStation ? window.marksmanScanStation.version : null, frozen: window.marksmanScanStation ? Object.isFrozen(window.marksmanScanStation) : null })");
        _smokeShape = JsonSerializer.Deserialize<string>(page);

        // The result or error returns as a smoke message through OnWebMessageReceived, which
        // passes it to TrySmokeReply to end the run.
        await core.ExecuteScriptAsync(
            "window.marksmanScanStation ? window.marksmanScanStation.listScanners().then(r => chrome.webview.postMessage({ smoke: { scanners: r } })).catch(err => chrome.webview.postMessage({ smoke: { error: String(err) } })) : chrome.webview.postMessage({ smoke: { error: 'no bridge' } })");
    }

    /// <summary>
    /// Answers the smoke test's own round trip and ends the run. The
    /// report is what CI and the reviewer verify: the page we actually
    /// landed on after any navigation, the bridge's shape as the page
    /// sees it, and the engine's answer coming back to it.
    /// </summary>
    bool TrySmokeReply(string json)
    {
        // Any JSON object with a smoke key ends the run. Other messages return false and go on to
        // the bridge.
        if (JsonNode.Parse(json) is not JsonObject msg || msg["smoke"] is not JsonNode echo) return false;

        // Source is read now, after any redirect. The stored shape is parsed again so it nests as
        // an object rather than a string, and the echo is cloned because a node that already
        // belongs to msg cannot take a second parent.
        var report = new JsonObject
        {
            ["navigatedTo"] = Web.CoreWebView2.Source,
            ["page"]        = _smokeShape is null ? null : JsonNode.Parse(_smokeShape),
            ["roundTrip"]   = echo.DeepClone(),
        };
        File.WriteAllText(_smokeReport!, report.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // Shutdown closes the window, and Closed skips ApplyOnClose because a report path is set.
        Application.Current.Shutdown();
        return true;
    }
}
