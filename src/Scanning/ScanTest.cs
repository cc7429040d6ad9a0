using NAPS2.Scan;
using ScanStation.Bridge;

namespace ScanStation.Scanning;

/// <summary>
/// A scan with no window, for checking a station's scanner: the first supported scanner scans its
/// feeder into a folder, and the result is the process exit code. 0 pages scanned and the feeder
/// ran empty; 1 an unknown driver, no supported scanner or a refused start; 2 a problem, or an empty
/// feeder with no page; 3 the time limit came first.
/// </summary>
public static class ScanTest
{
    public static async Task<int> RunAsync(string folder, TimeSpan limit, string? driver)
    {
        Driver? only = null;
        if (driver is not null)
        {
            if (!Enum.TryParse(driver, ignoreCase: true, out Driver named) || !Enum.IsDefined(named)) return 1;
            only = named;
        }

        using var scanner = new ScannerService(new ScanBackup(folder), only: only);
        var first = (await scanner.ListAsync()).FirstOrDefault(s => s.Supported);
        if (first is null) return 1;

        int pages = 0;
        var result = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        scanner.Event += e =>
        {
            if (e is StationEvent.Page) pages++;
            else if (e is StationEvent.FeederEmpty) result.TrySetResult(pages > 0 ? 0 : 2);
            else if (e is StationEvent.Problem) result.TrySetResult(2);
        };
        if (!scanner.Start(first.Id, "test", out _)) return 1;

        if (await Task.WhenAny(result.Task, Task.Delay(limit)) == result.Task) return await result.Task;
        scanner.Stop();
        return 3;
    }
}
