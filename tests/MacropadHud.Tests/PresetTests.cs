/*
 * Exercises the preset library end to end. It loads preset JSON from a bundled and a user folder
 * and filters it by device profile, OS and search text. It resolves a pad's profile from user skin
 * manifests and checks expressions against blocked keycode ranges. It applies a preset to a device
 * model after taking an auto-backup, and it captures, clones and deletes user presets. Folders and
 * pads come fresh from TestEnvironment for each test. The skin test removes its folder in a
 * finally block because the skin root is shared.
 */
using System.Text.Json;
using MacropadHud.Core;

namespace MacropadHud.Tests;

public class PresetTests
{
    /// <summary>
    /// Each file is named after the preset Id, so B-MAC and b-mac land in different files and the
    /// override is decided by the loader, not the file system.
    /// </summary>
    private static void Write(string folder, DevicePreset preset) =>
        File.WriteAllText(Path.Combine(folder, preset.Id + ".json"), JsonSerializer.Serialize(preset));

    [Fact]
    public void Presets_load_from_the_bundled_and_user_folders_and_filter_for_a_device_os_and_search()
    {
        var bundled = TestEnvironment.NewFolder();
        var user = TestEnvironment.NewFolder();
        Write(bundled, new DevicePreset { Id = "b-win", Name = "Photoshop Win", AppId = "photoshop", AppName = "Photoshop", Os = "windows", DeviceProfile = "generic" });
        Write(bundled, new DevicePreset { Id = "b-mac", Name = "Photoshop Mac", AppId = "photoshop", AppName = "Photoshop", Os = "macos", DeviceProfile = "generic" });
        Write(bundled, new DevicePreset { Id = "b-knob", Name = "Knob Volume", AppName = "System", Os = "windows", DeviceProfile = "knobx1" });
        File.WriteAllText(Path.Combine(bundled, "broken.json"), "{ not json");
        Write(user, new DevicePreset { Id = "mine", Name = "My Figma", AppId = "figma", AppName = "Figma", Os = "windows", DeviceProfile = "generic", BuiltIn = true });
        Write(user, new DevicePreset { Id = "B-MAC", Name = "My Mac Override", AppName = "Photoshop", Os = "macos", DeviceProfile = "generic" });

        var all = PresetLibrary.LoadAllPresets(bundled, user);

        // The user B-MAC replaces bundled b-mac because Ids match regardless of case. The
        // unparsable file is skipped, and user presets come first. BuiltIn follows the folder
        // rather than the JSON: "mine" is written with BuiltIn true yet loads as false.
        Assert.Equal(["My Figma", "My Mac Override", "Photoshop Win", "Knob Volume"], all.Select(p => p.Name));
        Assert.Equal([false, false, true, true], all.Select(p => p.BuiltIn));

        var pad = TestEnvironment.Pad("BBBB:0001", layers: 1, rows: 2, cols: 2);
        var knob = TestEnvironment.Pad("BBBB:0002", layers: 1, rows: 1, cols: 1, encoders: 1);
        // For the 2x2 pad, "windows" keeps only windows presets and "all" drops the OS filter.
        // With a null OS and search text, only B-MAC remains, since it is the one preset that
        // contains both words.
        Assert.Equal(["mine", "b-win"], PresetLibrary.FilterForDevice(all, pad, "windows").Select(p => p.Id));
        Assert.Equal(["mine", "B-MAC", "b-win"], PresetLibrary.FilterForDevice(all, pad, "all").Select(p => p.Id));
        Assert.Equal(["B-MAC"], PresetLibrary.FilterForDevice(all, pad, null, "override photoshop").Select(p => p.Id));
        // A knob sees its own built-ins and the user's generic presets, not generic built-ins.
        Assert.Equal(["mine", "b-knob"], PresetLibrary.FilterForDevice(all, knob, "windows").Select(p => p.Id));
    }

    [Fact]
    public void A_user_skin_listing_a_pad_decides_its_profile()
    {
        var pad = TestEnvironment.Pad("BBBB:0003", layers: 1, rows: 2, cols: 2);
        Assert.Equal("generic", PresetLibrary.ResolveDeviceProfile(pad));

        // UserSkinsRoot is shared, not a per-test folder, which is why the skin folder is deleted
        // in the finally block.
        var skin = Path.Combine(HardwareSkinRegistry.UserSkinsRoot, "studio");
        Directory.CreateDirectory(skin);
        File.WriteAllText(Path.Combine(skin, "manifest.json"),
            """{"id": "studio", "name": "Studio", "deviceIds": ["bbbb:0003"], "colorways": [{"id": "ink", "name": "Ink"}]}""");
        try
        {
            Assert.Equal("studio", PresetLibrary.ResolveDeviceProfile(pad));
            Assert.Equal("ink", HardwareSkinRegistry.GetManifest(pad).Colorways[0].Id);
            var knob = TestEnvironment.Pad("BBBB:0004", layers: 1, rows: 1, cols: 1, encoders: 1);
            // A 1x1 pad with one encoder resolves to knobx1, and its manifest carries the same id.
            Assert.Equal("knobx1", PresetLibrary.ResolveDeviceProfile(knob));
            Assert.Equal("knobx1", HardwareSkinRegistry.GetManifest(knob).Id);
        }
        finally
        {
            Directory.Delete(skin, recursive: true);
        }
    }

    /// <summary>
    /// Layer index 7 and tap-dance index 5 point past the two-layer, one-slot test pad. TD(0)'s
    /// empty OnDoubleTap, KC_NO OnTapHold and zero TappingTerm exercise the apply defaults.
    /// </summary>
    private static DevicePreset MixPreset() => new()
    {
        Id = "mix",
        Name = "Mix",
        AppName = "Mixer",
        Os = "windows",
        DeviceProfile = "generic",
        LayerNames = ["Base", "Fn"],
        Layers =
        [
            new()
            {
                Index = 0,
                Keys = [["KC_A", "LCTL(KC_C)"], ["TD(0)", "KC_B"]],
                KeyLabels = [["Alpha", "Copy"], ["", ""]],
                Encoders = [["KC_VOLD", "KC_VOLU"]],
                EncoderLabels = [["Quieter", "Louder"]],
            },
            new() { Index = 7, Keys = [["KC_Z"]] },
        ],
        TapDances =
        [
            new() { Index = 0, OnTap = "KC_ESC", OnHold = "MO(1)", OnDoubleTap = "", OnTapHold = "KC_NO", TappingTerm = 0, Labels = ["Escape"] },
            new() { Index = 5, OnTap = "KC_A" },
        ],
    };

    [Fact]
    public void Applying_a_preset_checks_it_backs_up_the_pad_then_stages_codes_and_labels()
    {
        // The steps PadStore.ApplyPreset takes: safety check, auto-backup, then the model.
        var dev = TestEnvironment.Pad("BBBB:0005", layers: 2, rows: 2, cols: 2, encoders: 1, tapDances: 1);
        dev.Keymap[0][1][1] = 0x0029;
        // Cell (0,1,1) is protected, so applying must keep its 0x0029 even though the preset puts
        // KC_B there.
        dev.ProtectedLayerCells.Add("0,1,1");

        var unsafePreset = MixPreset();
        unsafePreset.Layers[0].Keys[0][1] = "QK_BOOT";
        // Each issue is prefixed with the layer and the (row,col) of the cell; the QK_BOOT placed
        // at (0,1) is the first one found.
        Assert.Equal("L0 (0,1): Blocked bootloader/reset token \"QK_BOOT\"",
            PresetLibrary.ValidatePresetSafety(unsafePreset, dev.Proto.IsVialLegacyMouse)[0]);

        var preset = MixPreset();
        Assert.Empty(PresetLibrary.ValidatePresetSafety(preset, dev.Proto.IsVialLegacyMouse));
        // The backup is taken before the model changes, so it records the keymap as it was before
        // the preset.
        BackupCodec.CreateAutoBackup(dev, preset.Id);
        var overlay = PresetLibrary.ApplyPreset(preset, dev);

        // Worked trace: KC_A becomes 0x0004, LCTL(KC_C) becomes 0x0106, and TD(0) becomes 0x5600.
        // The protected cell keeps 0x0029.
        Assert.Equal([0x0004, 0x0106], dev.Keymap[0][0]);
        Assert.Equal([0x5600, 0x0029], dev.Keymap[0][1]);
        // Each encoder pair is counter-clockwise then clockwise, which is why the clockwise lookup
        // for 0x00A9 returns "Louder".
        Assert.Equal([0x00AA, 0x00A9], dev.EncoderMap[0][0]);
        var td = dev.TapDances[0];
        // The empty string and KC_NO both become 0, and a TappingTerm of 0 is replaced by 200.
        Assert.Equal((0x0029, 0x5221, 0, 0, 200), (td.OnTap, td.OnHold, td.OnDoubleTap, td.OnTapHold, (int)td.TappingTerm));
        Assert.True(dev.Dirty);
        Assert.Same(overlay, dev.PresetOverlay);
        Assert.Equal("Copy", overlay.GetKeyLabel(0, 0, 1, 0x0106));
        Assert.Equal("Louder", overlay.GetEncoderLabel(0, 0, true, 0x00A9));
        Assert.Equal("Escape", overlay.GetTapDanceLabel(0, 0, 0x0029));
        Assert.Equal("Fn", overlay.LayerNames[1]);

        var backup = BackupCodec.FindLatestAutoBackup(dev);
        Assert.NotNull(backup);
        Assert.EndsWith("-mix.json", backup);
        var before = TestEnvironment.Pad("BBBB:0005", layers: 2, rows: 2, cols: 2, encoders: 1, tapDances: 1);
        BackupCodec.RestoreIntoDevice(File.ReadAllText(backup), before);
        // The restored backup shows 0x0000 in the cell that TD(0) later filled, which proves it
        // predates the apply.
        Assert.Equal([0x0000, 0x0029], before.Keymap[0][1]);
    }

    [Fact]
    public void Apply_skips_unsafe_and_unparsable_cells_and_the_knob_cell_but_zeroes_unsafe_tap_dance_slots()
    {
        var knob = TestEnvironment.Pad("BBBB:0006", layers: 1, rows: 1, cols: 2, encoders: 1, tapDances: 1);
        // Removing the second key leaves a single key with one encoder, which makes this a knobx1
        // device.
        knob.Keys.RemoveAt(1);
        knob.Keymap[0][0] = [0x0010, 0x0011];
        PresetLibrary.ApplyPreset(new DevicePreset
        {
            Layers = [new() { Index = 0, Keys = [["KC_A", "QK_BOOT"]], Encoders = [["KC_VOLD"]] }],
            TapDances = [new() { Index = 0, OnTap = "EE_CLR", OnHold = "KC_B", OnDoubleTap = "nonsense", TappingTerm = 150 }],
        }, knob);

        Assert.Equal("knobx1", PresetLibrary.ResolveDeviceProfile(knob));
        // Both codes survive: the knob's key cell is skipped and QK_BOOT is blocked.
        Assert.Equal([0x0010, 0x0011], knob.Keymap[0][0]);
        Assert.Equal([0, 0], knob.EncoderMap[0][0]);
        var td = knob.TapDances[0];
        // Tap-dance slots behave differently from key cells: unsafe EE_CLR and unparsable
        // "nonsense" are set to 0 rather than left alone. KC_B becomes 0x0005, and the given term
        // of 150 is kept.
        Assert.Equal((0, 0x0005, 0, 150), (td.OnTap, td.OnHold, td.OnDoubleTap, (int)td.TappingTerm));
    }

    [Fact]
    public void The_safety_check_blocks_reset_magic_reserved_and_firmware_custom_codes_however_spelled()
    {
        // Blank input returns null, meaning there is no issue.
        Assert.Null(PresetLibrary.CheckExpressionSafety("  ", false));
        Assert.Equal("Blocked bootloader/reset token \"reset\"", PresetLibrary.CheckExpressionSafety("reset", false));
        // Numbers are checked by value whether written in hex or decimal: 28688 is 0x7010. Short
        // hex such as 0xF1 is reported padded as 0x00F1.
        Assert.StartsWith("Blocked bootloader/reset keycode 0x7C00", PresetLibrary.CheckExpressionSafety("0x7C00", false));
        Assert.StartsWith("Blocked QMK magic/EEPROM keycode 0x7010", PresetLibrary.CheckExpressionSafety("28688", false));
        Assert.StartsWith("Blocked hardware-reserved keycode 0x00F1", PresetLibrary.CheckExpressionSafety("0xF1", false));
        Assert.StartsWith("Blocked firmware-custom", PresetLibrary.CheckExpressionSafety("0x5F80", false));
        Assert.StartsWith("Blocked firmware-custom", PresetLibrary.CheckExpressionSafety("0x7F5F", false));
        Assert.Equal("Unrecognized QMK expression \"KC_NOPE\"", PresetLibrary.CheckExpressionSafety("KC_NOPE", false));

        // Layer 2's key row is empty, so only its encoders produce issues.
        var issues = PresetLibrary.ValidatePresetSafety(new DevicePreset
        {
            Layers = [new() { Index = 2, Keys = [[]], Encoders = [["KC_A", "QK_BOOT", "QK_BOOT"]] }],
            TapDances = [new() { Index = 4, OnTap = "KC_A", OnHold = "KC_A", OnDoubleTap = "KC_A", OnTapHold = "0x7C01" }],
        }, false);
        // Only the first two encoder slots are pushed, so only they are checked.
        Assert.Equal(["L2 Enc 0: Blocked bootloader/reset token \"QK_BOOT\"", "TD(4) slot 3: Blocked bootloader/reset keycode 0x7C01 (\"0x7C01\")"], issues);
    }

    [Fact]
    public void Captured_presets_save_apply_back_clone_and_delete()
    {
        var user = TestEnvironment.NewFolder();
        var dev = TestEnvironment.Pad("BBBB:0007", layers: 2, rows: 1, cols: 2, encoders: 1, tapDances: 1);
        // Cell (0,0,1) is protected; its 0x7E00 is captured as an empty string, while 0x0113 is
        // captured as LCTL(KC_P).
        dev.Keymap[0][0] = [0x0113, 0x7E00];
        dev.Keymap[1][0] = [0x00A8, 0x5600];
        dev.EncoderMap[1][0] = [0x00AA, 0x00A9];
        dev.TapDances[0] = new TapDanceData { OnTap = 0x0029, OnHold = 0x5221, TappingTerm = 180 };
        dev.ProtectedLayerCells.Add("0,0,1");
        // The overlay's layer-1 label for KC_MUTE and its macos OS are expected to carry into the
        // captured preset.
        dev.PresetOverlay = PresetLibrary.BuildOverlay(new DevicePreset
        {
            Os = "macos",
            Layers = [new() { Index = 1, Keys = [["KC_MUTE"]], KeyLabels = [["Hush"]] }],
        }, false);

        var captured = PresetLibrary.CapturePreset(dev, " Mine ", "VS Code", "", "Windows", "",
            new Dictionary<ushort, FocusAppBinding>(), userRootOverride: user);

        // The Id is built from the profile, the app name slugged to lower case with hyphens, and
        // the OS, followed by a further suffix. The name is trimmed of spaces.
        Assert.StartsWith("custom-generic-vs-code-windows-", captured.Id);
        Assert.Equal(("Mine", "vs-code", "Custom", "Saved from Test Pad."), (captured.Name, captured.AppId, captured.Category, captured.Description));
        Assert.Equal(["LCTL(KC_P)", ""], captured.Layers[0].Keys[0]);
        Assert.Equal("Hush", captured.Layers[1].KeyLabels![0][0]);
        // Layer 0 takes the OS given to the capture, while layer 1 keeps the overlay's macos.
        Assert.Equal(["windows", "macos"], captured.Layers.Select(l => l.Os));
        // No layer names are supplied, so each name falls back to "Layer N".
        Assert.Equal(["Layer 0", "Layer 1"], captured.LayerNames);
        var loaded = Assert.Single(PresetLibrary.LoadAllPresets(TestEnvironment.NewFolder(), user));
        Assert.False(loaded.BuiltIn);

        var fresh = TestEnvironment.Pad("BBBB:0008", layers: 2, rows: 1, cols: 2, encoders: 1, tapDances: 1);
        fresh.Keymap[0][0][1] = 0x0004;
        PresetLibrary.ApplyPreset(loaded, fresh);
        // The captured empty string leaves the fresh pad's 0x0004 in place, and 0x0113 is written
        // back as a code.
        Assert.Equal([0x0113, 0x0004], fresh.Keymap[0][0]);
        Assert.Equal(dev.Keymap[1], fresh.Keymap[1]);
        Assert.Equal(dev.EncoderMap[1], fresh.EncoderMap[1]);
        Assert.Equal((0x0029, 0x5221, 180), (fresh.TapDances[0].OnTap, fresh.TapDances[0].OnHold, (int)fresh.TapDances[0].TappingTerm));

        var clone = PresetLibrary.ClonePreset(loaded, "", null, "linux", user);
        // An empty name yields "<source name> (Custom)", and the clone keeps windows although
        // linux is passed.
        Assert.Equal(("Mine (Custom)", "windows", "Custom preset cloned from Mine."), (clone.Name, clone.Os, clone.Description));
        // Editing the clone's keys must not alter the loaded preset, so the clone needs its own
        // key arrays.
        clone.Layers[0].Keys[0][0] = "KC_Z";
        Assert.Equal("LCTL(KC_P)", loaded.Layers[0].Keys[0][0]);
        Assert.Equal(2, PresetLibrary.LoadAllPresets(TestEnvironment.NewFolder(), user).Count);

        // The second delete fails because the file is gone. A preset marked BuiltIn is refused
        // even when its Id names a user file.
        Assert.True(PresetLibrary.DeleteCustomPreset(loaded, user));
        Assert.False(PresetLibrary.DeleteCustomPreset(loaded, user));
        Assert.False(PresetLibrary.DeleteCustomPreset(new DevicePreset { Id = clone.Id, BuiltIn = true }, user));
        Assert.Equal([clone.Id], PresetLibrary.LoadAllPresets(TestEnvironment.NewFolder(), user).Select(p => p.Id));
    }
}
