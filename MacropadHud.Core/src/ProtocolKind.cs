namespace MacropadHud.Core;

/// <summary>
/// Which raw HID protocol a pad answered the probe with.
/// </summary>
public enum ProtocolKind
{
    Via,
    Vial,
}
