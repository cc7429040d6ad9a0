using System.Runtime.CompilerServices;
using NAPS2.Images.Wpf;
using NAPS2.Scan;
using ScanStation.Bridge;

namespace ScanStation.Scanning;

/// <summary>
/// Wraps NAPS2's scan controller for the one thing this app needs:
/// pages, as small JPEGs, as fast as each sheet comes through.
///
/// So this does NO image processing at all — no bitmap depth change,
/// no straightening, no unsharp mask. Each page is saved as plain JPEG
/// and handed on.
/// </summary>
public sealed class ScannerService : IDisposable
{
    private readonly ScanningContext _context;
    private readonly ScanController _controller;
    private readonly ScanBackup _backup;
    private CancellationTokenSource? _run;

    private readonly IReadOnlyList<Driver> _drivers;
    private readonly Driver? _only;

    public ScannerService(ScanBackup backup, Microsoft.Extensions.Logging.ILogger? logger = null,
        Driver? only = null)
    {
        _backup = backup;
        _only = only;
        if (only is { } d) _drivers = [d];
        else if (ScannerPresets.Known.Any(p => p.Driver == Driver.Twain))
            _drivers = [Driver.Wia, Driver.Twain];
        // Only search TWAIN when a known preset uses it.
        else _drivers = [Driver.Wia];
        _context = new ScanningContext(new WpfImageContext());
        if (logger != null) _context.Logger = logger;
        _context.SetUpWin32Worker();
        _controller = new ScanController(_context);
    }

    public bool Running { get { lock (_gate) return _run != null; } }

    private readonly object _gate = new();
    private List<ScanDevice> _devices = [];
    private Dictionary<string, ScannerPreset> _presets = new();

    public event Action<StationEvent>? Event;

    public async Task<IReadOnlyList<ScannerInfo>> ListAsync()
    {
        // All drivers, not just one: a TWAIN device and a WIA device can
        // be visible at once. The unknown device must be listed too, or
        // it's impossible to choose and identify.
        var found = new List<ScanDevice>();
        foreach (var driver in _drivers)
            found.AddRange(await SafeList(driver));
        var chosen = _only is null ? Choose(found) : found;
        var presets = new Dictionary<string, ScannerPreset>();
        var infos = new List<ScannerInfo>();
        foreach (var d in chosen)
        {
            if (_only is { } forced)
            {
                var preset = ScannerPresets.For(d.Name);
                presets[IdOf(d)] = (preset ?? ScannerPresets.Untested) with { Driver = forced };
                infos.Add(new ScannerInfo(IdOf(d), d.Name, true, preset != null));
                continue;
            }
            // Probe unknown WIA devices only; known presets and devices
            // on other drivers are taken to have a feeder.
            bool? hasFeeder = ScannerPresets.For(d.Name) is not null || d.Driver != Driver.Wia
                ? true
                : await HasFeeder(d);

            var resolved = ScannerPresets.Resolve(d, hasFeeder);
            if (resolved is { } match) presets[IdOf(d)] = match.Preset;
            infos.Add(new ScannerInfo(IdOf(d), d.Name, resolved is not null, resolved?.Tested == true));
        }
        lock (_gate)
        {
            _devices = chosen;
            _presets = presets;
        }
        // Supported scanners first, then the tested ones among them.
        return infos.OrderByDescending(s => s.Supported).ThenByDescending(s => s.Tested).ToList();
    }

    private async Task<bool?> HasFeeder(ScanDevice device)
    {
        try { return (await _controller.GetCaps(device)).PaperSourceCaps?.SupportsFeeder; }
        catch { return null; }
    }

    /// <param name="reason">Why it could not start.</param>
    public bool Start(string scannerId, string discipline, out string? reason)
    {
        lock (_gate)
        {
            reason = null;
            if (_run != null) return true;
            var device = _devices.FirstOrDefault(d => IdOf(d) == scannerId);
            if (device == null) { reason = "That scanner isn't connected."; return false; }
            if (!_presets.TryGetValue(IdOf(device), out var preset))
            { reason = "That scanner isn't supported yet."; return false; }

            var options = preset.ToScanOptions(device);
            var run = new CancellationTokenSource();
            _run = run;

            _ = Task.Run(async () =>
            {
                try
                {
                    await ScanRun.RunAsync(
                        Sheets(options, run.Token),
                        options.Dpi,
                        e => Event?.Invoke(e),
                        _backup.Keep,
                        run.Token,
                        async () => (await _controller.GetDeviceList(device.Driver))
                            .Any(d => d.ID == device.ID));
                }
                finally
                {
                    lock (_gate)
                        if (ReferenceEquals(_run, run)) _run = null;
                    run.Dispose();
                }
            });
            return true;
        }
    }

    /// <summary>
    /// What a scanner says it can do, asked of the device itself.
    /// Null if the scanner id is not in the current list.
    /// </summary>
    public async Task<ScanCaps?> CapsAsync(string scannerId)
    {
        ScanDevice? device;
        lock (_gate) device = _devices.FirstOrDefault(d => IdOf(d) == scannerId);
        return device == null ? null : await _controller.GetCaps(device);
    }

    public void Stop()
    {
        lock (_gate) { _run?.Cancel(); _run = null; }
    }

    /// <summary>
    /// Each scanned page as JPEG bytes, as it comes off the scanner.
    /// </summary>
    private async IAsyncEnumerable<byte[]> Sheets(ScanOptions options,
        [EnumeratorCancellation] CancellationToken cancel)
    {
        await foreach (var sheet in _controller.Scan(options, cancel))
        {
            try
            {
                using var jpeg = sheet.SaveToMemoryStream(
                    NAPS2.Images.ImageFileFormat.Jpeg,
                    new NAPS2.Images.ImageSaveOptions { Quality = options.Quality });
                yield return jpeg.ToArray();
            }
            finally { sheet.Dispose(); }
        }
    }

    private async Task<List<ScanDevice>> SafeList(Driver driver)
    {
        try { return await _controller.GetDeviceList(driver); }
        catch { return []; }
    }

    private static string IdOf(ScanDevice d) => $"{d.Driver}:{d.ID}";

    /// <summary>
    /// One device per known preset, on the preset's own driver, and one
    /// per name among unknown WIA devices.
    /// </summary>
    public static List<ScanDevice> Choose(IReadOnlyList<ScanDevice> found)
    {
        var chosen = new List<ScanDevice>();
        foreach (var device in found)
        {
            var preset = ScannerPresets.For(device.Name);
            if (preset is null)
            {
                if (device.Driver == Driver.Wia && !chosen.Any(c => c.Name == device.Name))
                    chosen.Add(device);
            }
            else if (device.Driver == preset.Driver)
            {
                if (!chosen.Any(c => ReferenceEquals(ScannerPresets.For(c.Name), preset)))
                    chosen.Add(device);
            }
        }
        return chosen;
    }

    public void Dispose()
    {
        Stop();
        _context.Dispose();
    }
}
