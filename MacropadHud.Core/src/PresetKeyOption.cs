namespace MacropadHud.Core;

/// <summary>
/// One ready-made keycode the remap dialog offers as a button.
/// </summary>
public sealed record PresetKeyOption(string Id, string Title, string Subtitle, ushort Code);
