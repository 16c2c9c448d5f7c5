namespace MacropadHud.Core;

/// <summary>
/// One resolved keycode, pre-formatted for the HUD.
/// </summary>
public sealed record KeyAction(
    ushort Raw,
    string Title,
    string Shortcut,
    bool   IsTransparent = false,
    bool   IsEmpty = false);
