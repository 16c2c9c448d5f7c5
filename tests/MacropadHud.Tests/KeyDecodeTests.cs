/*
 * Checks how a keycap's code becomes the title and shortcut the HUD shows. A local helper repeats
 * the decode chain: keycode lookup, the preset's own label, then the layer's fallback label, then
 * catalog decode. The tests write workspace keybinding and focus-hotkey files under the test root
 * and load them into dictionaries that feed every decode. Other cases cover when a preset label
 * survives a changed code, how a layer gets its name, and how duplicate workspace bindings
 * resolve.
 */
using MacropadHud.Core;

namespace MacropadHud.Tests;

public class KeyDecodeTests
{
    /// <summary>The chain PadStore.DecodeKey runs for a keycap.</summary>
    private static KeyAction DecodeKey(DeviceModel dev, int layer, int row, int col,
        IReadOnlyDictionary<string, string> workspace, IReadOnlyDictionary<ushort, FocusAppBinding> focus)
    {
        var code = dev.GetKeycode(layer, row, col);
        // The key's own label wins. The layer's fallback label for the same code is used only when
        // that label is null, and with no overlay the label stays null.
        var label = dev.PresetOverlay?.GetKeyLabel(layer, row, col, code) ?? dev.PresetOverlay?.GetFallbackLabel(layer, code);
        // The layer's OS flag decides how chords are spelled. The macOS layer below shows ⌃C where
        // layer 0 shows Ctrl+C.
        return KeycodeCatalog.Decode(code, dev.Proto.IsVialLegacyMouse, dev.IsWindowsLayer(layer), workspace, focus, label);
    }

    [Fact]
    public void Hud_shows_workspace_commands_focus_apps_and_preset_labels()
    {
        var t3 = Path.Combine(TestEnvironment.Root, ".t3", "userdata");
        Directory.CreateDirectory(t3);
        File.WriteAllText(Path.Combine(t3, "keybindings.json"),
            """[{"key": "mod+shift+p", "command": "commandPalette.toggle"}, {"key": "mod+q", "command": "unknown.command"}]""");
        // The focus file lives at the catalog's fixed path, so its folder is created first. The
        // file is deleted once loaded, because the parsed bindings are already held in the
        // dictionary.
        Directory.CreateDirectory(Path.GetDirectoryName(KeycodeCatalog.FocusConfigPath)!);
        File.WriteAllText(KeycodeCatalog.FocusConfigPath,
            """{"hotkeys": [{"key": "F5", "mods": ["ctrl", "alt"], "app": "C:/Apps/notepad.exe"}, {"key": "nosuchkey", "app": "x.exe"}]}""");
        var workspace = KeycodeCatalog.LoadWorkspaceShortcuts();
        var focus = KeycodeCatalog.LoadFocusApps();
        File.Delete(KeycodeCatalog.FocusConfigPath);

        var dev = TestEnvironment.Pad("AAAA:0001", layers: 2, rows: 1, cols: 3);
        // Column 0 should match the workspace mod+shift+p binding, column 1 is looked up as a
        // focus-app code, and column 2 receives a preset label.
        dev.Keymap[0][0] = [0x0313, 0x053E, 0x0106];
        dev.Keymap[1][0] = [0x0106, 0x0000, 0x0001];
        // Layer 1 is marked macos and its key row is empty, so the codes set just above stay in
        // place.
        PresetLibrary.ApplyPreset(new DevicePreset
        {
            Id = "labels",
            Layers =
            [
                new() { Index = 0, Keys = [["", "", "LCTL(KC_C)"]], KeyLabels = [["", "", "Copy"]] },
                new() { Index = 1, Os = "macos", Keys = [[]] },
            ],
        }, dev);

        Assert.Equal(("Palette", "Ctrl+Shift+P"), Pair(DecodeKey(dev, 0, 0, 0, workspace, focus)));
        Assert.Equal(("notepad", "Ctrl+Alt+F5"), Pair(DecodeKey(dev, 0, 0, 1, workspace, focus)));
        Assert.Equal(("Copy", "Ctrl+C"), Pair(DecodeKey(dev, 0, 0, 2, workspace, focus)));
        // Layer 1 is a macOS layer, so chords are spelled with symbols, and a key without a label
        // of its own takes no layer-0 fallback.
        Assert.Equal(("C", "⌃C"), Pair(DecodeKey(dev, 1, 0, 0, workspace, focus)));
        // Code 0x0000 decodes as empty and 0x0001 as transparent.
        Assert.True(DecodeKey(dev, 1, 0, 1, workspace, focus).IsEmpty);
        Assert.True(DecodeKey(dev, 1, 0, 2, workspace, focus).IsTransparent);
        // The focus entry with the unknown key name is not loaded, so only the F5 binding remains.
        Assert.Single(focus);
    }

    private static (string, string) Pair(KeyAction a) => (a.Title, a.Shortcut);

    [Fact]
    public void A_preset_label_is_dropped_once_its_slot_holds_another_code_but_survives_an_equivalent_one()
    {
        var dev = TestEnvironment.Pad("AAAA:0002", layers: 1, rows: 1, cols: 2);
        PresetLibrary.ApplyPreset(new DevicePreset
        {
            Id = "mute",
            Layers = [new() { Index = 0, Keys = [["KC_MUTE", "KC_A"]], KeyLabels = [["Silence", "Alpha"]] }],
        }, dev);
        var none = new Dictionary<string, string>();
        var noFocus = new Dictionary<ushort, FocusAppBinding>();

        // Vial can read a consumer key back under its alternate code.
        dev.SetKeycode(0, 0, 0, 0x007F);
        Assert.Equal("Silence", DecodeKey(dev, 0, 0, 0, none, noFocus).Title);

        dev.SetKeycode(0, 0, 1, 0x0005);
        // A different code in a labelled slot drops that slot's label, and the title falls back to
        // the code's own name.
        Assert.Equal("B", DecodeKey(dev, 0, 0, 1, none, noFocus).Title);
        // The layer's fallback still names a labelled code wherever else it appears on that layer.
        dev.SetKeycode(0, 0, 0, 0x0004);
        Assert.Equal("Alpha", DecodeKey(dev, 0, 0, 0, none, noFocus).Title);
    }

    [Fact]
    public void Layer_names_come_from_the_preset_then_from_focus_hotkeys_then_the_index()
    {
        var dev = TestEnvironment.Pad("AAAA:0003", layers: 3, rows: 1, cols: 3);
        var focus = new Dictionary<ushort, FocusAppBinding>
        {
            [0x0504] = new("a", "a.exe"),
            [0x0505] = new("b", "b.exe"),
        };
        dev.Keymap[1][0] = [0x0504, 0x0505, 0x0006];
        dev.Keymap[2][0] = [0x0504, 0x0006, 0x0007];
        // Layer 1 holds two focus-app codes and is named after them. Layer 2 holds only one, so it
        // falls back to its index, as does layer 0 with none.
        Assert.Equal("Focus Apps", dev.InferredLayerName(1, focus));
        Assert.Equal("Layer 2", dev.InferredLayerName(2, focus));
        Assert.Equal("Layer 0", dev.InferredLayerName(0, focus));

        // Layer names from a preset overlay take precedence over the focus-based name.
        dev.PresetOverlay = PresetLibrary.BuildOverlay(new DevicePreset { LayerNames = ["Base", "Apps"] }, false);
        Assert.Equal("Apps", dev.InferredLayerName(1, focus));
    }

    [Fact]
    public void A_later_workspace_binding_replaces_an_earlier_one_only_outside_the_terminal()
    {
        var t3 = Path.Combine(TestEnvironment.Root, ".t3", "userdata");
        Directory.CreateDirectory(t3);
        File.WriteAllText(Path.Combine(t3, "keybindings.json"), """
            [
              {"key": "mod+j", "command": "terminal.toggle", "when": "terminalFocus"},
              {"key": "mod+j", "command": "diff.toggle"},
              {"key": "mod+d", "command": "diff.toggle"},
              {"key": "mod+d", "command": "terminal.toggle", "when": "terminalFocus"}
            ]
            """);
        var map = KeycodeCatalog.LoadWorkspaceShortcuts();
        // For mod+j, the later binding without a when-clause replaces the terminal one. For mod+d,
        // the later binding is terminal-only, so the earlier diff binding stays. Keys are matched
        // without regard to case, as MOD+D shows.
        Assert.Equal("Diff Panel", map["mod+j"]);
        Assert.Equal("Diff Panel", map["MOD+D"]);
    }
}
