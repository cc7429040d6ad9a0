using NAPS2.Scan.Exceptions;
using NAPS2.Wia;

namespace ScanStation.Scanning;

/// <summary>
/// Stable name for a scan failure, so the JS reason/recovery table stays the one cross-language
/// list. <see cref="From"/> looks through the exception NAPS2 threw (inner ones included) for a
/// WIA error code first, since document-feeder problems can arrive as raw codes rather than the
/// typed Device*Exception classes. Otherwise the typed exceptions decide, then the message words
/// for a double feed; anything unrecognized is "error".
/// </summary>
public static class Problems
{
    // WIA error codes the feeder drivers surface unwrapped.
    private const uint WiaPaperProblem = 0x80210004;     // WIA_ERROR_PAPER_PROBLEM — jam
    private const uint WiaItemDeleted = 0x80210009;      // WIA_ERROR_ITEM_DELETED
    private const uint WiaNoDevice = 0x80210015;         // WIA_S_NO_DEVICE_AVAILABLE
    private const uint WiaMultiFeed = 0x80210020;        // WIA_ERROR_MULTI_FEED

    public static string From(Exception ex)
    {
        // WIA / feeder problems first: they are specific and outrank generic device errors.
        var code = WiaCode(ex);
        if (code is WiaPaperProblem) return "jam";
        if (code is WiaItemDeleted or WiaNoDevice) return "scannerLost";
        if (code is WiaMultiFeed) return "doubleFeed";
        return FromType(ex);
    }

    private static string FromType(Exception ex) => ex switch
    {
        DeviceFeederEmptyException => null!, // an empty feeder is no problem to report
        DevicePaperJamException => "jam",
        DeviceCoverOpenException => "coverOpen",
        DeviceOfflineException or DeviceNotFoundException or DeviceCommunicationException => "scannerLost",
        _ when SaysDoubleFeed(ex.Message) => "doubleFeed",
        _ => "error",
    };

    // The WIA error may sit below a wrapper; walk the inner exceptions.
    private static uint? WiaCode(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
            if (e is WiaException wia) return wia.ErrorCode;
        return null;
    }

    private static bool SaysDoubleFeed(string? message)
    {
        if (string.IsNullOrEmpty(message)) return false;
        var m = message.ToLowerInvariant();
        return m.Contains("double feed") || m.Contains("double-feed")
            || m.Contains("doublefeed") || m.Contains("multifeed")
            || m.Contains("multi-feed") || m.Contains("multiple feed");
    }
}
