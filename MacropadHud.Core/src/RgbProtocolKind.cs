namespace MacropadHud.Core;

/// <summary>
/// How a pad's lighting is driven: not at all, through the QMK rgblight values, or through VIA's
/// custom channel 1.
/// </summary>
public enum RgbProtocolKind
{
    None,
    QmkRgblight,
    ViaCustomCh1,
}
