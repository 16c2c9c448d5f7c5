namespace MacropadHud.Core;

/// <summary>
/// A physical encoder on the device.
/// </summary>
public sealed record PhysicalEncoder(
    int    Id,
    string Name,
    int?   ClickRow = null,
    int?   ClickCol = null);
