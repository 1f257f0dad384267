/*
 * Defines the JSON payloads carried over the Bluetooth GATT service shared with the iPhone app,
 * and one shared set of serializer options for encoding and decoding them, so wire names come from
 * the JsonPropertyName attributes and enums travel as camelCase strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lornenex;

/// <summary>
/// Bluetooth GATT service and characteristic identifiers shared with the iPhone app.
/// </summary>
public static class KlickerBle
{
    public static readonly Guid Service = Guid.Parse("8E3A1C20-5B7D-4F0A-9C61-2D4B7E9A1F01");
    public static readonly Guid Command = Guid.Parse("8E3A1C21-5B7D-4F0A-9C61-2D4B7E9A1F01");
    public static readonly Guid State = Guid.Parse("8E3A1C22-5B7D-4F0A-9C61-2D4B7E9A1F01");
    public static readonly Guid Thumbnail = Guid.Parse("8E3A1C23-5B7D-4F0A-9C61-2D4B7E9A1F01");
}

/// <summary>
/// With the converter in Json.Options each value is written as a camelCase string, e.g.
/// StartFromBeginning becomes "startFromBeginning", and numeric values are also accepted when
/// reading.
/// </summary>
public enum CommandAction
{
    Hello, Pair, Next, Previous, First, Last, GoTo,
    StartFromBeginning, StartFromCurrent, End,
    BlackScreen, WhiteScreen, Resume, Thumbnails,
}

public sealed class Command
{
    [JsonPropertyName("action")] public CommandAction Action { get; set; }
    /// <summary>
    /// The nullable fields are left out of encoded JSON when null, because of WhenWritingNull.
    /// </summary>
    [JsonPropertyName("slide")] public int? Slide { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("device")] public string? Device { get; set; }
    [JsonPropertyName("deck")] public string? Deck { get; set; }
}

public enum ScreenMode
{
    Normal,
    Black,
    White,
}

public sealed class PresentationState
{
    /// <summary>
    /// These non-nullable strings default to an empty string, so they are always written even when
    /// never set.
    /// </summary>
    [JsonPropertyName("macID")] public string MacId { get; set; } = "";
    [JsonPropertyName("macName")] public string MacName { get; set; } = "";
    [JsonPropertyName("authorized")] public bool Authorized { get; set; }
    /// <summary>
    /// Nullable flags are omitted when null, so the receiver can tell an unset flag from an
    /// explicit false.
    /// </summary>
    [JsonPropertyName("rejected")] public bool? Rejected { get; set; }
    [JsonPropertyName("app")] public string? App { get; set; }
    [JsonPropertyName("document")] public string? Document { get; set; }
    [JsonPropertyName("isShowing")] public bool IsShowing { get; set; }
    [JsonPropertyName("deck")] public string? Deck { get; set; }

    [JsonPropertyName("slide")] public int Slide { get; set; }
    [JsonPropertyName("total")] public int Total { get; set; }
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("screen")] public ScreenMode Screen { get; set; }
    [JsonPropertyName("automationDenied")] public bool AutomationDenied { get; set; }
    [JsonPropertyName("canJumpDirectly")] public bool? CanJumpDirectly { get; set; }
    [JsonPropertyName("previewsUnavailable")] public bool? PreviewsUnavailable { get; set; }
    [JsonPropertyName("unsupported")] public string[]? Unsupported { get; set; }
    [JsonPropertyName("host")] public string? Host { get; set; }
}

public sealed class Thumbnail
{
    [JsonPropertyName("slide")] public int Slide { get; set; }
    [JsonPropertyName("deck")] public string Deck { get; set; } = "";
    /// <summary>
    /// System.Text.Json writes a byte array as a base64 string.
    /// </summary>
    [JsonPropertyName("jpeg")] public byte[] Jpeg { get; set; } = Array.Empty<byte>();
}

public static class Json
{
    /// <summary>
    /// Encode and Decode both use these options, so both directions apply the same naming and enum
    /// rules.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    public static byte[] Encode<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    /// <summary>
    /// Only JsonException is caught, so malformed or empty input yields default (null for the
    /// classes here) instead of throwing.
    /// </summary>
    public static T? Decode<T>(ReadOnlySpan<byte> data)
    {
        try { return JsonSerializer.Deserialize<T>(data, Options); }
        catch (JsonException) { return default; }
    }
}
