/*
 * Holds RGB lighting settings as JSON-serializable bytes, with a Clone copy and a swatch colour
 * built from hue and saturation. Brightness only decides whether the preview is on or off.
 */
using System.Text.Json.Serialization;

namespace MacropadHud.Core;

public sealed class RgbState
{
    [JsonPropertyName("kind")]
    public RgbProtocolKind Kind { get; set; }

    [JsonPropertyName("brightness")]
    public byte Brightness { get; set; } = 180;

    [JsonPropertyName("effect")]
    public byte Effect { get; set; } = 1;

    [JsonPropertyName("lastOnEffect")]
    public byte LastOnEffect { get; set; } = 1;

    [JsonPropertyName("speed")]
    public byte Speed { get; set; } = 2;

    [JsonPropertyName("hue")]
    public byte Hue { get; set; } = 170;

    [JsonPropertyName("sat")]
    public byte Sat { get; set; } = 255;

    [JsonIgnore]
    public bool IsOn => Effect != 0 && Brightness > 0;

    /// <summary>
    /// Field-by-field copy, so edits on the clone leave this instance unchanged.
    /// </summary>
    public RgbState Clone() => new()
    {
        Kind = Kind,
        Brightness = Brightness,
        Effect = Effect,
        LastOnEffect = LastOnEffect,
        Speed = Speed,
        Hue = Hue,
        Sat = Sat,
    };

    /// <summary>
    /// Perceived HSV -> RGB, good enough for a UI swatch.
    /// </summary>
    public (byte r, byte g, byte b) ToPreviewRgb()
    {
        if (!IsOn) return (0, 0, 0);

        // Hue and saturation scale from 0-255 to degrees and to 0-1. Value stays at full, so the
        // brightest channel always reaches 255.
        double h = Hue / 255.0 * 360.0;
        double s = Sat / 255.0;
        double c = s * (1 - Math.Abs(((h / 60.0) % 2) - 1));
        double m = 1.0 - s;
        // Each 60-degree sector places s and c. For example, Hue 0 with Sat 255 gives (1,0,0),
        // which is red (255,0,0), while Sat 0 makes m=1 and gives white.
        var (rr, gg, bb) = h switch
        {
            < 60  => (s, c, 0d),
            < 120 => (c, s, 0d),
            < 180 => (0d, s, c),
            < 240 => (0d, c, s),
            < 300 => (c, 0d, s),
            _     => (s, 0d, c),
        };
        return (
            (byte)Math.Clamp(Math.Round((rr + m) * 255), 0, 255),
            (byte)Math.Clamp(Math.Round((gg + m) * 255), 0, 255),
            (byte)Math.Clamp(Math.Round((bb + m) * 255), 0, 255));
    }
}
