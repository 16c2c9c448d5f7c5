namespace MacropadHud.Core;

/// <summary>
/// The labels and layer names of the preset a pad shows, laid over the decoded keycodes.
/// </summary>
public sealed class PresetLabelOverlay
{
    public string PresetId { get; set; } = "";
    public string PresetName { get; set; } = "";
    public string AppName { get; set; } = "";
    public string Os { get; set; } = "";
    public bool BuiltIn { get; set; }

    public Dictionary<int, string> LayerNames { get; } = new();
    public Dictionary<int, string> LayerOs { get; } = new();

    /// <summary>Keyed "layer,row,col".</summary>
    public Dictionary<string, PresetSlotLabel> KeyLabels { get; } = new();

    /// <summary>Keyed "layer,index,0|1", 1 being clockwise.</summary>
    public Dictionary<string, PresetSlotLabel> EncoderLabels { get; } = new();

    /// <summary>Keyed "index,slot".</summary>
    public Dictionary<string, PresetSlotLabel> TapDanceLabels { get; } = new();

    /// <summary>Per layer, the first label seen for each code.</summary>
    public Dictionary<int, Dictionary<ushort, string>> LayerCodeFallback { get; } = new();

    public string? GetKeyLabel(int layer, int row, int col, ushort code) =>
        Match(KeyLabels, $"{layer},{row},{col}", code);

    public string? GetEncoderLabel(int layer, int index, bool cw, ushort code) =>
        Match(EncoderLabels, $"{layer},{index},{(cw ? 1 : 0)}", code);

    public string? GetTapDanceLabel(int index, int slot, ushort code) =>
        Match(TapDanceLabels, $"{index},{slot}", code);

    public string? GetFallbackLabel(int layer, ushort code) =>
        LayerCodeFallback.TryGetValue(layer, out var byCode) && byCode.TryGetValue(code, out var label) ? label : null;

    /// <summary>
    /// A label stays only while its slot still holds the code it was stored with, so a remapped
    /// slot shows its new action instead of a stale name.
    /// </summary>
    private static string? Match(Dictionary<string, PresetSlotLabel> labels, string key, ushort code) =>
        labels.TryGetValue(key, out var slot) && KeycodeCatalog.CodesEquivalent(slot.Code, code) ? slot.Label : null;
}
