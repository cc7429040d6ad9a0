using ScanStation.Bridge;

namespace ScanStation.Scanning;

/// <summary>
/// One batch, from the first sheet to the feeder running empty. Every page is kept before it is
/// sent, so a page the station shows is one it has. A stopped run ends quietly; any other end is
/// named for the page, and a plain error from a scanner that has left the list is a lost scanner.
/// </summary>
public static class ScanRun
{
    public static async Task RunAsync(IAsyncEnumerable<byte[]> sheets, int dpi, Action<StationEvent> emit,
        Action<int, byte[]> keep, CancellationToken cancel, Func<Task<bool>> stillConnected)
    {
        try
        {
            int index = 0;
            await foreach (var jpeg in sheets.WithCancellation(cancel))
            {
                keep(++index, jpeg);
                emit(new StationEvent.Page(index, jpeg, dpi));
            }
            cancel.ThrowIfCancellationRequested();
            emit(new StationEvent.FeederEmpty());
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception ex)
        {
            string? kind = Problems.From(ex);
            if (kind is null) { emit(new StationEvent.FeederEmpty()); return; }
            if (kind == "error" && !await Connected(stillConnected)) kind = "scannerLost";
            emit(new StationEvent.Problem(kind, ex.Message));
        }
    }

    /// <summary>A scanner that cannot even be listed counts as gone.</summary>
    static async Task<bool> Connected(Func<Task<bool>> stillConnected)
    {
        try { return await stillConnected(); }
        catch { return false; }
    }
}
