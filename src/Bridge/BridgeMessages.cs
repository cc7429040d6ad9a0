using System.Text.Json;
using System.Text.Json.Nodes;

namespace ScanStation.Bridge;

/// <summary>A scanner the engine found. <see cref="Supported"/> is the operator's reassurance
/// that we make — it is not a guarantee about other people's hardware.</summary>
public sealed record ScannerInfo(string Id, string Name, bool Supported, bool Tested = true);

/// <summary>Console -&gt; WebView, unsolicited. The console is the authority; the page only
/// reflects this.</summary>
public abstract record StationEvent
{
    /// <summary>A page the engine has already cleaned.</summary>
    public sealed record Page(int Index, byte[] Jpeg, int? Dpi) : StationEvent;

    public sealed record FeederEmpty : StationEvent;

    /// <summary>The scanner's own scan button, so a batch can start without the station's
    /// own window having focus.</summary>
    public sealed record ButtonPressed : StationEvent;

    public sealed record Problem(string Kind, string Detail) : StationEvent;
}

/// <summary>WebView -&gt; console. Flat `{id, method, params}`; the host echoes `id` back.</summary>
public sealed record BridgeRequest(int Id, string Method, JsonNode Params);
