using System.IO;

namespace ScanStation.Scanning;

/// <summary>
/// A copy of every scanned page on this machine, one folder a run, so that a batch outlives a web
/// page that lost it. A failed write never stops the scan: the page is still sent.
/// </summary>
public sealed class ScanBackup(string folder)
{
    private string? _run;

    /// <summary>Beside the theme file and the WebView2 profile.</summary>
    public static ScanBackup Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuavoVan", "ScanStation", "Backup"));

    /// <summary>Page 1 opens the run's folder, named by the local time; pages are 0001.jpg on.</summary>
    public void Keep(int index, byte[] jpeg)
    {
        try
        {
            if (index == 1)
            {
                _run = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                Directory.CreateDirectory(_run);
            }
            File.WriteAllBytes(Path.Combine(_run!, $"{index:0000}.jpg"), jpeg);
        }
        catch { }
    }
}
