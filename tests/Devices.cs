using System.Text;

// The stand-in finds its scanners through one environment variable, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScanStation.Tests;

/// <summary>Stand-in scanners of a test's making: a temporary NAPS2_STUB_DEVICES tree, with a
/// backup folder beside it. Each sheet's bytes are its own name.</summary>
sealed class Devices : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("scanstation-").FullName;
    public string Backup => Path.Combine(Root, "backup");

    public Devices() => Environment.SetEnvironmentVariable("NAPS2_STUB_DEVICES", Path.Combine(Root, "devices"));

    public string Add(string driver, string name, params string[] sheets)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Root, "devices", driver, name)).FullName;
        foreach (var sheet in sheets) File.WriteAllBytes(Path.Combine(folder, sheet), Encoding.UTF8.GetBytes(sheet));
        return folder;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("NAPS2_STUB_DEVICES", null);
        Directory.Delete(Root, recursive: true);
    }
}
