using System.Text.Json;
using System.Text.Json.Nodes;

namespace ScanStation.Bridge;

/// <summary>
/// The bridge's wire format, one JSON object a message, camelCase. Requests carry an id that the
/// reply echoes, so the page can settle the promise that asked; events carry none.
/// </summary>
public static class BridgeProtocol
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Null for anything but an object with an integer id and a string method, so a
    /// stray message is never mistaken for a call.</summary>
    public static BridgeRequest? ParseRequest(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o
                || o["id"] is not JsonValue id || !id.TryGetValue(out int n)
                || o["method"] is not JsonValue m || !m.TryGetValue(out string? method)) return null;
            return new BridgeRequest(n, method, o["params"] ?? new JsonObject());
        }
        catch (JsonException) { return null; }
    }

    public static string Reply(int id, object? result) => JsonSerializer.Serialize(new { id, result }, Json);

    public static string Error(int id, string message) => JsonSerializer.Serialize(new { id, error = message }, Json);

    /// <summary>A page's JPEG goes as base64, the way System.Text.Json writes bytes.</summary>
    public static string Event(StationEvent e)
    {
        object message = e switch
        {
            StationEvent.Page p => new { @event = "page", index = p.Index, jpeg = p.Jpeg, dpi = p.Dpi },
            StationEvent.FeederEmpty => new { @event = "feederEmpty" },
            StationEvent.ButtonPressed => new { @event = "buttonPressed" },
            StationEvent.Problem p => new { @event = "problem", kind = p.Kind, detail = p.Detail },
            _ => throw new ArgumentOutOfRangeException(nameof(e)),
        };
        return JsonSerializer.Serialize(message, Json);
    }

    /// <summary>Throws when a field is missing; the caller answers with an error reply.</summary>
    public static (string ScannerId, string Discipline) StartParams(JsonNode parameters) =>
        ((string?)parameters["scannerId"] ?? throw new ArgumentException("start needs a scannerId."),
         (string?)parameters["discipline"] ?? throw new ArgumentException("start needs a discipline."));
}
