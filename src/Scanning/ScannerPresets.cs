using NAPS2.Images;
using NAPS2.Scan;

namespace ScanStation.Scanning;

/// <summary>
/// A model's scanning config: the facts a preset needs, with none of the operator's UI
/// refinements. Plain data (<see cref="ToScanOptions"/> hands back the NAPS2 options) so the
/// detection table tests without a scanner.
/// </summary>
public sealed record ScannerPreset(
    string Model,
    Driver Driver,
    int Dpi,
    BitDepth BitDepth,
    PaperSource Source,
    PageSize PageSize)
{
    public ScanOptions ToScanOptions(ScanDevice device) => new()
    {
        Device = device,
        Driver = device.Driver,
        PaperSource = Source,
        Dpi = Dpi,
        BitDepth = BitDepth,
        PageSize = PageSize,
        // Station runs are silent and untouched: no vendor dialogs, no post-processing.
        UseNativeUI = false,
        ExcludeBlankPages = false,
        AutoDeskew = false,
        AutoCrop = false,
        CropToPageSize = false,
        StretchToPageSize = false,
        BrightnessContrastAfterScan = false,
        Brightness = 0,
        Contrast = 0,
        MaxQuality = false,
        Quality = 92,
    };
}

/// <summary>
/// Preset detection: device name -> known preset; any other WIA scanner that did not report
/// lacking a document feeder -> the untested catch-all preset, while everything else gets no
/// preset at all.
/// </summary>
public static class ScannerPresets
{
    /// <summary>Device name matching: case-insensitive, separators stripped, every word of the
    /// preset's Model present (so "Canon P-208II" still resolves to P-208II).</summary>
    /// <returns>null when no preset applies.</returns>
    public static (ScannerPreset Preset, bool Tested)? Resolve(ScanDevice device, bool? hasFeeder)
    {
        var known = For(device.Name);
        if (known is not null) return (known, true);
        // A non-WIA unknown gets nothing. So does a WIA scanner that reported no feeder: the
        // catch-all preset scans from the feeder. The preset itself is untested either way.
        if (device.Driver != Driver.Wia || hasFeeder == false) return null;
        return (Untested, false);
    }

    /// <summary>The known-scanner table.</summary>
    public static readonly IReadOnlyList<ScannerPreset> Known = new[]
    {
        new ScannerPreset("P-208II", Driver.Wia, 200, BitDepth.Color, PaperSource.Feeder, PageSize.Legal),
    };

    /// <summary>The catch-all, used when a scanner names nothing in <see cref="Known"/>:
    /// 200 dpi, color, feeder, Legal.</summary>
    public static readonly ScannerPreset Untested = new("untested", Driver.Wia, 200, BitDepth.Color, PaperSource.Feeder, PageSize.Legal);

    /// <summary>The preset whose every word appears in the device name, or null.</summary>
    public static ScannerPreset? For(string? deviceName)
    {
        var words = Words(deviceName);
        return Known.FirstOrDefault(p => Words(p.Model).All(words.Contains));
    }

    /// <summary>Uppercase alphanumeric runs of a name or model, separators stripped, as a word set.</summary>
    private static HashSet<string> Words(string? s)
    {
        var stripped = (s ?? "").ToUpperInvariant().Replace("-", "").Replace("_", "");
        var set = new HashSet<string>(StringComparer.Ordinal);
        var cur = new System.Text.StringBuilder();
        foreach (var c in stripped)
        {
            if (char.IsLetterOrDigit(c)) cur.Append(c);
            else if (cur.Length > 0) { set.Add(cur.ToString()); cur.Clear(); }
        }
        if (cur.Length > 0) set.Add(cur.ToString());
        return set;
    }
}
