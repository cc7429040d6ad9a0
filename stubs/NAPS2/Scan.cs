/*
 * Stands in for NAPS2's scanning API, which no registry here serves, and for the scanners behind
 * it. A scanner is a folder: <NAPS2_STUB_DEVICES>/<driver>/<device name>/, driver "wia" or "twain".
 * Its files are the sheets in its feeder, in name order, each a JPEG page; a file named
 * "no-feeder" says the device has none, and a sheet whose name ends in ".jam" jams the feed. The
 * files are only read, so a device scans the same sheets every time.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using NAPS2.Images;
using NAPS2.Scan.Exceptions;

namespace NAPS2.Scan;

public enum Driver { Wia, Twain }

public enum PaperSource { Feeder }

public enum BitDepth { Color }

public sealed record PageSize(decimal WidthInches, decimal HeightInches)
{
    public static PageSize Legal { get; } = new(8.5m, 14m);
}

/// <summary>A scanner as a driver lists it; the stand-in's ID and Name are both its folder's name.</summary>
public sealed record ScanDevice(Driver Driver, string ID, string Name);

public sealed record PaperSourceCaps(bool SupportsFeeder);

public sealed record ScanCaps(PaperSourceCaps? PaperSourceCaps);

public sealed class ScanOptions
{
    public ScanDevice? Device { get; set; }
    public Driver Driver { get; set; }
    public PaperSource PaperSource { get; set; }
    public int Dpi { get; set; }
    public BitDepth BitDepth { get; set; }
    public PageSize? PageSize { get; set; }
    public bool UseNativeUI { get; set; }
    public bool ExcludeBlankPages { get; set; }
    public bool AutoDeskew { get; set; }
    public bool AutoCrop { get; set; }
    public bool CropToPageSize { get; set; }
    public bool StretchToPageSize { get; set; }
    public bool BrightnessContrastAfterScan { get; set; }
    public int Brightness { get; set; }
    public int Contrast { get; set; }
    public bool MaxQuality { get; set; }
    public int Quality { get; set; }
}

public sealed class ScanningContext : IDisposable
{
    /// <summary>The stand-in's pages are JPEG bytes already: it draws nothing with the context.</summary>
    public ScanningContext(ImageContext imageContext) { }

    public ILogger? Logger { get; set; }

    /// <summary>The real one starts a 32-bit worker process for TWAIN; the stand-in has none to start.</summary>
    public void SetUpWin32Worker() { }

    public void Dispose() { }
}

public sealed class ScanController
{
    public ScanController(ScanningContext context) { }

    static string? Root => Environment.GetEnvironmentVariable("NAPS2_STUB_DEVICES");

    /// <summary>The driver's device folders; no variable or no folder, no scanners.</summary>
    public Task<List<ScanDevice>> GetDeviceList(Driver driver)
    {
        var folder = FolderOf(driver);
        List<ScanDevice> devices = Root is null || !Directory.Exists(folder)
            ? []
            : Directory.GetDirectories(folder).Order(StringComparer.Ordinal)
                .Select(d => new ScanDevice(driver, Path.GetFileName(d), Path.GetFileName(d))).ToList();
        return Task.FromResult(devices);
    }

    public Task<ScanCaps> GetCaps(ScanDevice device) => Task.FromResult(
        new ScanCaps(new PaperSourceCaps(!File.Exists(Path.Combine(FolderOf(device), "no-feeder")))));

    /// <summary>Feeds the device's sheets one by one. An empty feeder fails at the start, as a
    /// real one does; a device that has gone fails with the plain I/O error.</summary>
    public async IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options,
        [EnumeratorCancellation] CancellationToken cancel = default)
    {
        var sheets = Directory.GetFiles(FolderOf(options.Device!))
            .Where(f => Path.GetFileName(f) != "no-feeder").Order(StringComparer.Ordinal).ToList();
        if (sheets.Count == 0) throw new DeviceFeederEmptyException();
        foreach (var sheet in sheets)
        {
            cancel.ThrowIfCancellationRequested();
            if (sheet.EndsWith(".jam", StringComparison.Ordinal)) throw new DevicePaperJamException();
            yield return new ProcessedImage(await File.ReadAllBytesAsync(sheet, cancel));
        }
    }

    static string FolderOf(Driver driver) => Path.Combine(Root ?? "", driver.ToString().ToLowerInvariant());

    static string FolderOf(ScanDevice device) => Path.Combine(FolderOf(device.Driver), device.ID);
}
