using System.Text;
using NAPS2.Scan;
using NAPS2.Scan.Exceptions;
using NAPS2.Wia;
using ScanStation.Bridge;
using ScanStation.Scanning;

namespace ScanStation.Tests;

public class ScanningTests
{
    /// <summary>Lists the stand-in scanners, starts the one named and collects its events up to the
    /// first that is not a page; <paramref name="onPage"/> runs at each page.</summary>
    static async Task<List<StationEvent>> Batch(Devices devices, string name, Action<ScannerService>? onPage = null)
    {
        using var scanner = new ScannerService(new ScanBackup(devices.Backup));
        var events = new List<StationEvent>();
        var end = new TaskCompletionSource();
        scanner.Event += e =>
        {
            events.Add(e);
            // onPage runs inside the page event, so the device-loss test can delete the folder
            // after page 1.
            if (e is StationEvent.Page) onPage?.Invoke(scanner);
            else end.TrySetResult();
        };
        var id = (await scanner.ListAsync()).Single(s => s.Name == name).Id;
        Assert.True(scanner.Start(id, "intake", out _));
        // A run that never ends fails the test after ten seconds instead of hanging.
        await end.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return events;
    }

    [Fact]
    public async Task ABatchKeepsAndSendsEachPageThenTheFeederRunsEmpty()
    {
        using var devices = new Devices();
        devices.Add("wia", "Acme 100", "2.jpg", "1.jpg");

        var events = await Batch(devices, "Acme 100");

        Assert.Equal(3, events.Count);
        // Each sheet's bytes are its own file name, so page 1's jpeg is the base64 of "1.jpg",
        // with the asserted dpi of 200.
        Assert.Equal($$"""{"event":"page","index":1,"jpeg":"{{Convert.ToBase64String(Encoding.UTF8.GetBytes("1.jpg"))}}","dpi":200}""",
            BridgeProtocol.Event(events[0]));
        Assert.Equal(2, Assert.IsType<StationEvent.Page>(events[1]).Index);
        Assert.Equal("""{"event":"feederEmpty"}""", BridgeProtocol.Event(events[2]));
        // There is one run folder, opened at page 1, holding the pages in feed order numbered from
        // 0001.
        var run = Directory.GetDirectories(devices.Backup).Single();
        Assert.Equal(["1.jpg", "2.jpg"], new[] { "0001.jpg", "0002.jpg" }.Select(f => File.ReadAllText(Path.Combine(run, f))));
    }

    [Fact]
    public async Task StopEndsTheRunWithNoFurtherEvent()
    {
        using var devices = new Devices();
        devices.Add("wia", "Acme 100", "1.jpg", "2.jpg", "3.jpg");
        using var scanner = new ScannerService(new ScanBackup(devices.Backup));
        var events = new List<StationEvent>();
        var more = new TaskCompletionSource();
        scanner.Event += e =>
        {
            events.Add(e);
            // Stop is called inside the first page's event; more completes only if any further
            // event arrives.
            if (events.Count == 1) scanner.Stop();
            else more.TrySetResult();
        };
        Assert.True(scanner.Start((await scanner.ListAsync()).Single().Id, "intake", out _));

        // Half a second with no further event counts as none.
        await Task.WhenAny(more.Task, Task.Delay(500));
        Assert.IsType<StationEvent.Page>(Assert.Single(events));
    }

    [Fact]
    public async Task AFailedFeedIsNamedAndAScannerGoneFromTheListIsLost()
    {
        // Drives ScanRun directly with a stream that fails at its first item, no cancellation, and
        // a scanner that still reports itself connected, then returns the single event emitted.
        static async Task<StationEvent> EndOf(Exception failure)
        {
            var events = new List<StationEvent>();
            await ScanRun.RunAsync(Failing(failure), 200, events.Add, (_, _) => { }, CancellationToken.None,
                () => Task.FromResult(true));
            return Assert.Single(events);
        }
        // The WIA code on the inner exception decides the kind, while the detail is the outer
        // exception's message.
        Assert.Equal(new StationEvent.Problem("jam", "wrapped"),
            await EndOf(new InvalidOperationException("wrapped", new WiaException(0x80210004))));
        // An empty feeder is no problem: Problems.From gives null and the run ends with
        // feederEmpty.
        Assert.IsType<StationEvent.FeederEmpty>(await EndOf(new DeviceFeederEmptyException()));
        // An unrecognised exception stays a plain error because stillConnected answers true.
        Assert.Equal(new StationEvent.Problem("error", "toner"), await EndOf(new Exception("toner")));

        // The device leaves after its first page: the next sheet fails with a plain I/O error.
        using var devices = new Devices();
        var folder = devices.Add("wia", "Acme 100", "1.jpg", "2.jpg");
        // After page 1 the folder is deleted, so the already-listed 2.jpg cannot be read. With the
        // device gone from the list, that error is reported as scannerLost.
        var events = await Batch(devices, "Acme 100", _ => Directory.Delete(folder, recursive: true));
        Assert.Equal("scannerLost", Assert.IsType<StationEvent.Problem>(events[^1]).Kind);
    }

    static async IAsyncEnumerable<byte[]> Failing(Exception failure)
    {
        // Awaiting a faulted task throws at the first MoveNextAsync, before any page is yielded.
        yield return await Task.FromException<byte[]>(failure);
    }

    [Fact]
    public void ProblemsPutWiaCodesFirstThenTypesThenWords()
    {
        // The asserted precedence: a WIA code, found even on an inner exception, comes first, then
        // the exception's type, then words in its message. An unrecognised WIA code gives error.
        Assert.Equal("scannerLost", Problems.From(new WiaException(0x80210015)));
        Assert.Equal("doubleFeed", Problems.From(new Exception("x", new WiaException(0x80210020))));
        Assert.Equal("error", Problems.From(new WiaException(0x80210001)));
        Assert.Null(Problems.From(new DeviceFeederEmptyException()));
        Assert.Equal("jam", Problems.From(new DevicePaperJamException()));
        Assert.Equal("coverOpen", Problems.From(new DeviceCoverOpenException()));
        Assert.Equal("scannerLost", Problems.From(new DeviceCommunicationException()));
        Assert.Equal("doubleFeed", Problems.From(new Exception("Multi-feed detected")));
    }

    [Fact]
    public async Task ScanTestExitCodeIsItsResult()
    {
        // Each run gets one device named "Scanner 1" under the given driver's folder.
        static async Task<int> Run(string? driver, string device, params string[] sheets)
        {
            using var devices = new Devices();
            devices.Add(device, "Scanner 1", sheets);
            return await ScanTest.RunAsync(devices.Backup, TimeSpan.FromSeconds(10), driver);
        }
        // Driver names parse ignoring case, and the TWAIN device is scanned when TWAIN is named.
        Assert.Equal(0, await Run("TWAIN", "twain", "1.jpg", "2.jpg"));
        // With no driver named, a device present only under TWAIN ends in exit code 1.
        Assert.Equal(1, await Run(null, "twain", "1.jpg"));
        // "scsi" is not a Driver name, so the run returns before any listing.
        Assert.Equal(1, await Run("scsi", "wia", "1.jpg"));
        // Page 1 arrives, then the jam sheet fails; a problem gives 2 even after a page.
        Assert.Equal(2, await Run(null, "wia", "1.jpg", "2.jam"));
        // With no sheets the feeder fails at the start: an empty feeder with no page gives 2.
        Assert.Equal(2, await Run(null, "wia"));
    }

    [Fact]
    public void PresetsMatchModelWordsAndChooseOneDeviceEach()
    {
        var known = ScannerPresets.Known[0];
        // Matches despite different case, an underscore in place of the hyphen and an extra
        // trailing word; a different model number does not match.
        Assert.Same(known, ScannerPresets.For("Canon p_208ii Scanner"));
        Assert.Null(ScannerPresets.For("Canon P-215II"));

        ScanDevice Wia(string name, string id = "1") => new(Driver.Wia, id, name);
        // The asserted results: a known model on TWAIN resolves to its preset as tested. An
        // unknown WIA device resolves to Untested only when the second argument is null. An
        // unknown TWAIN device does not resolve.
        Assert.Equal((known, true), ScannerPresets.Resolve(new(Driver.Twain, "1", "Canon P-208II"), false));
        Assert.Equal((ScannerPresets.Untested, false), ScannerPresets.Resolve(Wia("Acme 100"), null));
        Assert.Null(ScannerPresets.Resolve(Wia("Acme 100"), false));
        Assert.Null(ScannerPresets.Resolve(new(Driver.Twain, "1", "Acme 100"), true));

        var found = new[]
        {
            new ScanDevice(Driver.Twain, "t", "Canon P-208II"), Wia("Canon P-208II", "a"), Wia("Canon P-208II", "b"),
            Wia("Acme 100", "c"), Wia("Acme 100", "d"), new(Driver.Twain, "e", "Other 5"),
        };
        // One device per model: the first WIA Canon "a" wins over the TWAIN one and the duplicate
        // "b", the first Acme "c" wins over "d", and the unknown TWAIN model is dropped.
        Assert.Equal(["a", "c"], ScannerService.Choose(found).Select(d => d.ID));
    }

    [Fact]
    public void UpdatesComeFromTheOriginsFeedAndNeverForLocal()
    {
        // The feed sits at a fixed path under the page's own origin; the local development server
        // gets no feed.
        Assert.Equal("https://staging.scan.quavovan.com/downloads/scan-station/",
            Updates.StationUpdater.FeedFor(new Uri("https://staging.scan.quavovan.com/batch/4"), false));
        Assert.Null(Updates.StationUpdater.FeedFor(new Uri("http://localhost:5173/"), true));
    }
}
