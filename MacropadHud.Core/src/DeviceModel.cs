namespace MacropadHud.Core;

/// <summary>
/// One pad as loaded over raw HID: its matrix, keymap, encoders, tap dances and lighting, plus the
/// HUD's state for it (active layer, preset labels, staged edits).
/// </summary>
public sealed class DeviceModel
{
    /// <summary>"VID:PID", as RawHidEndpointInfo.Id.</summary>
    public string Id { get; set; } = "";
    public int Vid { get; set; }
    public int Pid { get; set; }
    public string Manufacturer { get; set; } = "";
    public string Product { get; set; } = "";
    public string Serial { get; set; } = "";
    public DeviceProtocol Proto { get; set; } = new(ProtocolKind.Via, 0);
    public bool Connected { get; set; }
    public bool LiveRead { get; set; }
    public int Rows { get; set; }
    public int Cols { get; set; }
    public int LayerCount { get; set; }
    public List<PhysicalKey> Keys { get; set; } = new();
    public List<PhysicalEncoder> Encoders { get; set; } = new();
    public int TapDanceCount { get; set; }

    /// <summary>[layer][row][col].</summary>
    public ushort[][][] Keymap { get; set; } = [];

    /// <summary>[layer][encoder slot][0 counter-clockwise, 1 clockwise].</summary>
    public ushort[][][] EncoderMap { get; set; } = [];
    public List<TapDanceData> TapDances { get; set; } = new();
    public RgbState Rgb { get; set; } = new();
    public int ActiveLayer { get; set; }

    /// <summary>"row,col" cells hidden on every layer.</summary>
    public HashSet<string> ProtectedCells { get; set; } = new();

    /// <summary>"layer,row,col" cells holding firmware-custom keycodes.</summary>
    public HashSet<string> ProtectedLayerCells { get; set; } = new();
    public PresetLabelOverlay? PresetOverlay { get; set; }

    /// <summary>True while the model holds edits not yet written to the pad.</summary>
    public bool Dirty { get; set; }

    /// <summary>The control to highlight after a press, such as "k-0-1" or "e-0-cw".</summary>
    public string? FlashTarget { get; set; }

    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Product) ? Product
        : !string.IsNullOrWhiteSpace(Manufacturer) ? Manufacturer
        : Id;

    /// <summary>The tray badge shows this prefix followed by the active layer.</summary>
    public string ShortBadgePrefix
    {
        get
        {
            var first = DisplayName.FirstOrDefault(char.IsLetterOrDigit);
            return first == default ? "" : char.ToUpperInvariant(first).ToString();
        }
    }

    public bool IsSingleKnob => Encoders.Count == 1 && Keys.Count(k => !k.Decal) <= 1;

    public ushort GetKeycode(int layer, int row, int col) =>
        InRange(Keymap, layer, row, col) ? Keymap[layer][row][col] : (ushort)0;

    public void SetKeycode(int layer, int row, int col, ushort code)
    {
        if (InRange(Keymap, layer, row, col)) Keymap[layer][row][col] = code;
    }

    /// <summary>cw false reads slot 0 (counter-clockwise), true slot 1.</summary>
    public ushort GetEncoderKeycode(int layer, int index, bool cw) =>
        InRange(EncoderMap, layer, index, cw ? 1 : 0) ? EncoderMap[layer][index][cw ? 1 : 0] : (ushort)0;

    public void SetEncoderKeycode(int layer, int index, bool cw, ushort code)
    {
        if (InRange(EncoderMap, layer, index, cw ? 1 : 0)) EncoderMap[layer][index][cw ? 1 : 0] = code;
    }

    public bool IsCellProtected(int layer, int row, int col) =>
        ProtectedCells.Contains($"{row},{col}") || ProtectedLayerCells.Contains($"{layer},{row},{col}");

    public void UnlockLayerCell(int layer, int row, int col) => ProtectedLayerCells.Remove($"{layer},{row},{col}");

    /// <summary>Layers count as Windows unless the loaded preset tags them macOS.</summary>
    public bool IsWindowsLayer(int layer) =>
        !(PresetOverlay?.LayerOs.TryGetValue(layer, out var os) == true && os.Equals("macos", StringComparison.OrdinalIgnoreCase));

    public string InferredLayerName(int layer, IReadOnlyDictionary<ushort, FocusAppBinding> focusMap)
    {
        if (PresetOverlay?.LayerNames.TryGetValue(layer, out var name) == true && !string.IsNullOrWhiteSpace(name))
            return name;
        // Empty and transparent keys are not assigned, so they do not count either way.
        var assigned = Keys.Where(k => !k.Decal)
            .Select(k => GetKeycode(layer, k.Row, k.Col))
            .Where(code => code > 0x0001)
            .ToList();
        if (assigned.Count > 0 && assigned.Count(focusMap.ContainsKey) * 2 > assigned.Count)
            return "Focus Apps";
        return $"Layer {layer}";
    }

    /// <summary>
    /// QK_KB/QK_USER codes, which pads use for Bluetooth pairing or hardware modes. Legacy VIA
    /// (protocol 9 and below) puts them at 0x5F80–0x5FFF; later versions at 0x7E00–0x7E1F and
    /// 0x7F40–0x7F5F.
    /// </summary>
    public static bool IsFirmwareCustomKeycode(ushort code, int viaVersion) =>
        viaVersion <= 9
            ? code is >= 0x5F80 and <= 0x5FFF
            : code is >= 0x7E00 and <= 0x7E1F or >= 0x7F40 and <= 0x7F5F;

    private static bool InRange(ushort[][][] map, int a, int b, int c) =>
        a >= 0 && a < map.Length && b >= 0 && b < map[a].Length && c >= 0 && c < map[a][b].Length;
}
