/*
 * Loads every preset from the ShippedPresets folder beside the test binaries and checks which
 * profile/OS pairs ship. For each, it builds a matching pad and checks the preset is built-in,
 * passes the safety check and is listed for that pad and OS. It then applies the preset and
 * compares every key, encoder and label against the pad and overlay.
 */
using MacropadHud.Core;

namespace MacropadHud.Tests;

public class ShippedPresetTests
{
    [Fact]
    public void Every_shipped_preset_is_safe_lists_for_its_profile_and_applies_with_its_labels()
    {
        var shipped = PresetLibrary.LoadAllPresets(Path.Combine(AppContext.BaseDirectory, "ShippedPresets"), TestEnvironment.NewFolder());
        // Sorting makes the check independent of load order, and an extra or duplicate preset
        // fails it.
        Assert.Equal(["generic/macos", "generic/windows", "knobx1/windows"], shipped.Select(p => $"{p.DeviceProfile}/{p.Os}").Order());

        foreach (var preset in shipped)
        {
            var knob = preset.DeviceProfile == "knobx1";
            // The knobx1 profile gets a 1x1 pad, others a 2x4 grid.
            var dev = knob
                ? TestEnvironment.Pad("DDDD:0001", layers: 2, rows: 1, cols: 1, encoders: 1)
                : TestEnvironment.Pad("DDDD:0002", layers: 2, rows: 2, cols: 4, encoders: 1);
            Assert.True(preset.BuiltIn);
            Assert.Empty(PresetLibrary.ValidatePresetSafety(preset, dev.Proto.IsVialLegacyMouse));
            Assert.Contains(preset, PresetLibrary.FilterForDevice(shipped, dev, preset.Os));

            var overlay = PresetLibrary.ApplyPreset(preset, dev);

            foreach (var layer in preset.Layers)
            {
                Assert.Equal(layer.Name, overlay.LayerNames[layer.Index]);
                for (var r = 0; r < layer.Keys.Count; r++)
                    for (var c = 0; c < layer.Keys[r].Count; c++)
                    {
                        // The knob's own click cell is left as the pad has it.
                        if (knob && r == 0 && c == 0) continue;
                        var code = KeycodeCatalog.ParseExpression(layer.Keys[r][c], false);
                        Assert.Equal(code, dev.GetKeycode(layer.Index, r, c));
                        var label = layer.KeyLabels![r][c];
                        // An empty label in the preset means the overlay reports none (null).
                        Assert.Equal(label == "" ? null : label, overlay.GetKeyLabel(layer.Index, r, c, code!.Value));
                    }
                var encoder = Assert.Single(layer.Encoders!);
                // Index 1 of the encoder entry must match the clockwise keycode.
                Assert.Equal(KeycodeCatalog.ParseExpression(encoder[1], false), dev.GetEncoderKeycode(layer.Index, 0, cw: true));
                Assert.Equal(layer.EncoderLabels![0][1], overlay.GetEncoderLabel(layer.Index, 0, true, dev.GetEncoderKeycode(layer.Index, 0, true)));
            }
        }
    }
}
