/*
 * JSON-serializable set of four ushort values named for tap, hold, double-tap and tap-hold, plus a
 * tapping term that defaults to 200.
 */
using System.Text.Json.Serialization;

namespace MacropadHud.Core;

public sealed class TapDanceData
{
    [JsonPropertyName("onTap")]      public ushort OnTap      { get; set; }
    [JsonPropertyName("onHold")]     public ushort OnHold     { get; set; }
    [JsonPropertyName("onDoubleTap")] public ushort OnDoubleTap { get; set; }
    [JsonPropertyName("onTapHold")]  public ushort OnTapHold  { get; set; }
    [JsonPropertyName("tappingTerm")] public ushort TappingTerm { get; set; } = 200;

    /// <summary>
    /// Copies all five fields, so editing the clone leaves the original untouched.
    /// </summary>
    public TapDanceData Clone() => new()
    {
        OnTap       = OnTap,
        OnHold      = OnHold,
        OnDoubleTap = OnDoubleTap,
        OnTapHold   = OnTapHold,
        TappingTerm = TappingTerm,
    };
}
