namespace MacropadHud.Core;

/// <summary>
/// A lighting colour the HUD offers in one click: the hue and saturation bytes sent to the pad,
/// and the "#RRGGBB" that RgbState.ToPreviewRgb shows for them.
/// </summary>
public sealed record RgbSwatch(string Name, string Hex, byte Hue, byte Sat);

public static class RgbPresets
{
    public static readonly IReadOnlyList<RgbSwatch> Swatches =
    [
        new("Red", "#FF0000", 0, 255),
        new("Orange", "#FF7E00", 21, 255),
        new("Yellow", "#FCFF00", 43, 255),
        new("Green", "#00FF00", 85, 255),
        new("Cyan", "#00FCFF", 128, 255),
        new("Blue", "#0000FF", 170, 255),
        new("Purple", "#7E00FF", 191, 255),
        new("White", "#FFFFFF", 0, 0),
    ];
}
