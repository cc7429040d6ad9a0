namespace ScanStation.Bridge;

/// <summary>Where a stage starts, and whether that start may be a local development server.</summary>
public sealed record StationStart(Uri Url, bool AllowLocal);

/// <summary>
/// The station's own pages, and the only origins that the engine loads and the bridge answers.
/// Origins are compared as <c>location.origin</c> writes them, so the host and the page script
/// agree on what is allowed.
/// </summary>
public static class StationOrigins
{
    static readonly Uri Production = new("https://scan.quavovan.com/");
    static readonly Uri Staging = new("https://staging.scan.quavovan.com/");
    static readonly Uri Local = new("http://localhost:5173/");

    /// <summary>Any stage but staging and local is production, so a mistyped stage still reaches
    /// the live page and never a development server.</summary>
    public static StationStart ForStage(string? stage) => stage switch
    {
        "staging" => new(Staging, false),
        "local" => new(Local, true),
        _ => new(Production, false),
    };

    public static IReadOnlyList<string> Allowed(bool allowLocal) =>
        allowLocal ? [Origin(Production), Origin(Staging), Origin(Local)] : [Origin(Production), Origin(Staging)];

    /// <summary>False for anything that is not an absolute address on an allowed origin
    /// (about:blank, data:, malformed text).</summary>
    public static bool IsAllowed(string uri, bool allowLocal) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) && Allowed(allowLocal).Contains(Origin(u));

    static string Origin(Uri uri) => uri.GetLeftPart(UriPartial.Authority);
}
