using Jint;
using ScanStation.Bridge;
using ScanStation.Frame;
using ScanStation.Scanning;

namespace ScanStation.Tests;

public class BridgeTests
{
    /// <summary>
    /// Written without a trailing slash, the way location.origin gives it; tests that need the URL
    /// form append a slash.
    /// </summary>
    const string Production = "https://scan.quavovan.com";

    /// <summary>The engine's side of a document: the bridge script run under a location and a
    /// chrome.webview of the test's making, which keeps what the page posts.</summary>
    sealed class Page
    {
        public readonly Engine Js = new();
        public readonly List<string> Posted = [];

        public Page(string origin)
        {
            Js.SetValue("post", new Action<string>(Posted.Add));
            // Makes window the global object. The made-up webview stringifies each posted message
            // into Posted and keeps the one listener the shim registers, so AnswerAll can call it
            // later.
            Js.Execute($$"""
                var window = globalThis, location = { origin: '{{origin}}' }, listener;
                var chrome = { webview: { postMessage: m => post(JSON.stringify(m)), addEventListener: (t, f) => { listener = f; } } };
                """);
            // Only the non-local origins are allowed here, so a page on the local development
            // server gets no bridge.
            Js.Execute(BridgeShim.Build(StationOrigins.Allowed(false)));
        }

        /// <summary>Answers each posted call as MainWindow.OnWebMessageReceived does, and hands the
        /// replies back.</summary>
        public async Task<List<string>> AnswerAll(ScannerService scanner)
        {
            var replies = new List<string>();
            foreach (var json in Posted)
            {
                // Every posted message comes from the shim's send or from a test's own postMessage
                // with an integer id and a string method, so the parse gives a request.
                var request = BridgeProtocol.ParseRequest(json)!;
                string reply;
                try
                {
                    // Only listScanners and start get real answers; any other method, stop
                    // included, gets an Unknown call error.
                    if (request.Method == "listScanners") reply = BridgeProtocol.Reply(request.Id, await scanner.ListAsync());
                    else if (request.Method != "start") reply = BridgeProtocol.Error(request.Id, $"Unknown call: {request.Method}");
                    else
                    {
                        // StartParams throws ArgumentException when a field is missing. The catch
                        // below turns that message into the error reply, as with the start call
                        // that has no discipline.
                        var (id, discipline) = BridgeProtocol.StartParams(request.Params);
                        reply = scanner.Start(id, discipline, out var message)
                            ? BridgeProtocol.Reply(request.Id, null)
                            : BridgeProtocol.Error(request.Id, message ?? "The scanner could not start.");
                    }
                }
                catch (Exception ex) { reply = BridgeProtocol.Error(request.Id, ex.Message); }
                replies.Add(reply);
                // The reply is JSON, which is also a valid JavaScript object literal. Passing it
                // as the event's data lets the shim read the id and either result or error.
                Js.Execute($"listener({{ data: {reply} }})");
            }
            // Cleared so that a second AnswerAll does not answer the same calls again.
            Posted.Clear();
            return replies;
        }
    }

    [Fact]
    public async Task ListScannersResolvesWithSupportedThenTested()
    {
        using var devices = new Devices();
        devices.Add("wia", "Acme 100", "1.jpg");
        devices.Add("wia", "Canon P-208II", "1.jpg");
        devices.Add("wia", "Flatbed 9", "no-feeder");
        devices.Add("twain", "Canon P-208II", "1.jpg"); // no preset is on TWAIN, so it is not searched
        using var scanner = new ScannerService(new ScanBackup(devices.Backup));
        var page = new Page(Production);

        // shape records the bridge version and whether the object is frozen, so a page cannot swap
        // its methods.
        page.Js.Execute("var shape = [marksmanScanStation.version, Object.isFrozen(marksmanScanStation)].join(), got;" +
                        "marksmanScanStation.listScanners().then(r => { got = r; });");
        await page.AnswerAll(scanner);

        Assert.Equal("1,true", page.Js.Evaluate("shape").AsString());
        // Expected order: the WIA Canon is the only one both supported and tested, Acme is
        // supported but untested, and Flatbed has no feeder so it is unsupported.
        Assert.Equal("""
            [{"id":"Wia:Canon P-208II","name":"Canon P-208II","supported":true,"tested":true},{"id":"Wia:Acme 100","name":"Acme 100","supported":true,"tested":false},{"id":"Wia:Flatbed 9","name":"Flatbed 9","supported":false,"tested":false}]
            """, page.Js.Evaluate("JSON.stringify(got)").AsString());
    }

    [Fact]
    public async Task RefusedStartAndUnknownCallAreErrorReplies()
    {
        using var devices = new Devices();
        devices.Add("wia", "Flatbed 9", "no-feeder");
        using var scanner = new ScannerService(new ScanBackup(devices.Backup));
        // The three starts are checked against this listing. An unlisted id is refused as not
        // connected, and a listed device with no feeder as unsupported.
        await scanner.ListAsync();
        var page = new Page(Production);

        page.Js.Execute("""
            var errors = [], s = marksmanScanStation;
            for (const p of [s.start('Wia:Gone', 'intake'), s.start('Wia:Flatbed 9', 'intake'), s.start('Wia:Flatbed 9')])
              p.catch(e => errors.push(e.message));
            """);
        // Posted directly with a method the shim never sends, so its reply is the fourth, after
        // the three starts.
        page.Js.Execute("chrome.webview.postMessage({ id: 9, method: 'eject' })");
        var replies = await page.AnswerAll(scanner);

        Assert.Equal("That scanner isn't connected.|That scanner isn't supported yet.|start needs a discipline.",
            page.Js.Evaluate("errors.join('|')").AsString());
        // Checked as raw JSON because no promise waits on id 9; the shim's ids run 1 to 3, so it
        // drops this reply.
        Assert.Equal("""{"id":9,"error":"Unknown call: eject"}""", replies[3]);
    }

    [Fact]
    public void TheBridgeIsAbsentOutsideTheAllowedOrigins()
    {
        // A host that only begins with the production host is refused because whole origins are
        // compared. The local server is refused because Page allows only non-local origins.
        Assert.Equal("undefined", new Page("https://scan.quavovan.com.example").Js.Evaluate("typeof window.marksmanScanStation").AsString());
        Assert.Equal("undefined", new Page("http://localhost:5173").Js.Evaluate("typeof window.marksmanScanStation").AsString());
    }

    [Fact]
    public void OriginsFollowTheStageAndAllowLocalOnlyWhenAsked()
    {
        Assert.Equal(new StationStart(new Uri(Production + "/"), false), StationOrigins.ForStage(null));
        // Stage names are matched case-sensitively, so "Staging" falls through to production.
        Assert.Equal(StationOrigins.ForStage(null), StationOrigins.ForStage("Staging"));
        Assert.Equal("https://staging.scan.quavovan.com/", StationOrigins.ForStage("staging").Url.ToString());
        Assert.Equal(new StationStart(new Uri("http://localhost:5173/"), true), StationOrigins.ForStage("local"));

        Assert.True(StationOrigins.IsAllowed(Production + "/batch?id=4", false));
        Assert.True(StationOrigins.IsAllowed("https://staging.scan.quavovan.com/", false));
        Assert.False(StationOrigins.IsAllowed("http://localhost:5173/", false));
        Assert.True(StationOrigins.IsAllowed("http://localhost:5173/", true));
        // Each of these is refused even with local allowed: another scheme, another port, a longer
        // host, non-network schemes, text with no scheme, and empty text.
        foreach (var refused in new[] { "http://scan.quavovan.com/", "https://scan.quavovan.com:8443/",
                     "https://scan.quavovan.com.example/", "about:blank", "data:text/html,hi", "scan.quavovan.com", "" })
            Assert.False(StationOrigins.IsAllowed(refused, true), refused);
    }

    [Fact]
    public void ProtocolReadsOnlyWellFormedCalls()
    {
        // Each stray breaks one rule: it is not JSON, not an object, has no id, has a string id,
        // has a non-integer id, or has a non-string method.
        foreach (var stray in new[] { "not json", "[1]", """{"method":"stop"}""", """{"id":"1","method":"stop"}""",
                     """{"id":1.5,"method":"stop"}""", """{"id":1,"method":2}""" })
            Assert.Null(BridgeProtocol.ParseRequest(stray));
        var stop = BridgeProtocol.ParseRequest("""{"id":4,"method":"stop"}""")!;
        // A call with no params gets an empty object.
        Assert.Equal((4, "stop", "{}"), (stop.Id, stop.Method, stop.Params.ToJsonString()));

        Assert.Equal("""{"event":"problem","kind":"jam","detail":"Paper jam."}""",
            BridgeProtocol.Event(new StationEvent.Problem("jam", "Paper jam.")));
        Assert.Equal("""{"event":"buttonPressed"}""", BridgeProtocol.Event(new StationEvent.ButtonPressed()));
    }

    [Fact]
    public void ContextMenuKeepsEditingWithSeparatorsOnlyBetween()
    {
        // Tracing Keep: separators 0 and 3 come before anything is kept, so both go. Separators 6
        // and 7 both come before cut; only 6 is kept, and saveAs between them does not clear it.
        // Separators 12 and 15 are never followed by a kept item, so both go.
        var items = new (string, bool)[]
        {
            ("", true), ("back", false), ("reload", false), ("", true), ("undo", false), ("redo", false),
            ("", true), ("", true), ("saveAs", false), ("cut", false), ("copy", false), ("paste", false),
            ("", true), ("print", false), ("inspectElement", false), ("", true),
        };
        Assert.Equal([4, 5, 6, 9, 10, 11], ContextMenuFilter.Keep(items));
    }
}
