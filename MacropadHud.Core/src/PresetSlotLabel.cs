namespace MacropadHud.Core;

/// <summary>
/// A preset's label for one slot, with the code the slot held when the label was stored.
/// </summary>
public sealed record PresetSlotLabel(ushort Code, string Label);
