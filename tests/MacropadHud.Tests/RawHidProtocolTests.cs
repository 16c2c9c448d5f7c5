/*
 * Drives RawHidProtocol against SimulatedPad objects. These answer RawHID requests from in-memory
 * keymaps, encoder maps, tap dances and lighting values, plus an xz-compressed definition for Vial
 * pads. ProbeAndLoad reads a pad into a device model. Tests then stage edits on that model, call
 * ApplyDeviceMappings or WriteRgb against the same pad, and inspect what reached its arrays. A
 * wrapping backend injects one failed tap-dance read, and the Busy flag checks that loading and
 * writing both refuse when no session opens.
 */
using System.Diagnostics;
using System.Text;
using MacropadHud.Core;
using MacropadHud.Stubs;

namespace MacropadHud.Tests;

public class RawHidProtocolTests
{
    /// <summary>
    /// Vendor 0x1234 and product 0x00AB form the device id "1234:00AB" that is asserted after
    /// loading, and "Test Pad" appears in the busy error text.
    /// </summary>
    private static readonly RawHidEndpointInfo Endpoint = new(0x1234, 0x00AB, "Maker", "Test Pad", "SN1");

    /// <summary>
    /// Every row is a separate zeroed array, so a write to one cell never shows up in another row
    /// or layer.
    /// </summary>
    private static ushort[][][] Map(int layers, int rows, int cols) =>
        Enumerable.Range(0, layers).Select(_ => Enumerable.Range(0, rows).Select(_ => new ushort[cols]).ToArray()).ToArray();

    /// <summary>XZ-compresses a definition with the system's xz, as a pad's firmware build does.</summary>
    private static byte[] Xz(string json)
    {
        // Requires an xz executable on PATH. Standard input is closed before output is read, so xz
        // sees end of input and finishes.
        using var xz = Process.Start(new ProcessStartInfo("xz", "--format=xz --check=crc32 -c")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        xz.StandardInput.BaseStream.Write(Encoding.UTF8.GetBytes(json));
        xz.StandardInput.Close();
        using var output = new MemoryStream();
        xz.StandardOutput.BaseStream.CopyTo(output);
        xz.WaitForExit();
        return output.ToArray();
    }

    private static SimulatedPad ViaPad()
    {
        // The keymap has three rows, but the load is expected to settle on two rows of four
        // columns. Column 3 holds 0x00F1 in every row, and cell (1,1) is zero on both layers.
        var pad = new SimulatedPad { ViaVersion = 0x0C, LayerCount = 2, Keymap = Map(2, 3, 4), EncoderMap = Map(2, 3, 2) };
        pad.Keymap[0][0] = [0x0004, 0x0005, 0x0006, 0x00F1];
        pad.Keymap[0][1] = [0x0007, 0x0000, 0x0008, 0x00F1];
        pad.Keymap[1][0] = [0x0001, 0x0001, 0x7E00, 0x00F1];
        pad.Keymap[1][1] = [0x0001, 0x0000, 0x0001, 0x00F1];
        pad.EncoderMap[0][0] = [0x00AA, 0x00A9];
        pad.EncoderMap[1][0] = [0x00AC, 0x00AB];
        return pad;
    }

    /// <summary>
    /// A Vial-style layout. {"w": 2} widens "0,1", and {"d": true} turns "logo" into a decal. The
    /// entry with "e" in its tenth legend slot marks encoder 1, not a key, which shifts "1,2" to x
    /// 1.
    /// </summary>
    private const string VialDefinition = """
        {
          "matrix": {"rows": 2, "cols": 3},
          "lighting": "qmk_rgblight",
          "layouts": {"keymap": [
            ["0,0", {"w": 2}, "0,1", {"d": true}, "logo"],
            ["1,0\n\n\n\n\n\n\n\n\ne", "1,2"]
          ]}
        }
        """;

    private static SimulatedPad VialPad()
    {
        var pad = new SimulatedPad
        {
            ViaVersion = 9, LayerCount = 2, Keymap = Map(2, 2, 3), EncoderMap = Map(2, 2, 2),
            VialVersion = 6, Uid = 0x1122334455667788, Definition = Xz(VialDefinition),
        };
        pad.Keymap[0][0] = [0x0004, 0x0005, 0x0000];
        pad.Keymap[0][1] = [0x0000, 0x0000, 0x5600];
        // 0x5F80 falls in the firmware-custom range, so this cell becomes the one protected layer
        // cell.
        pad.Keymap[1][0] = [0x5F80, 0x0001, 0x0000];
        pad.EncoderMap[0][1] = [0x00AA, 0x00A9];
        // Each tap dance is tap, hold, double-tap, tap-hold, then tapping term.
        pad.TapDances.Add([0x0029, 0x5221, 0x0000, 0x0000, 200]);
        pad.TapDances.Add([0x0004, 0x0005, 0x0006, 0x0007, 175]);
        // Per the asserts, ids 0x80 to 0x83 hold brightness, effect, speed, and hue with
        // saturation.
        foreach (var (id, value) in new[] { (0x80, new byte[] { 150 }), (0x81, [5]), (0x82, [3]), (0x83, [85, 200]) })
            pad.Lighting[id] = value;
        return pad;
    }

    [Fact]
    public void A_via_pad_loads_its_probed_matrix_encoders_and_lighting_without_reserved_cells()
    {
        var pad = ViaPad();
        foreach (var (id, value) in new[] { (0x80, new byte[] { 120 }), (0x81, [3]), (0x82, [1]), (0x83, [10, 200]) })
            pad.Lighting[id] = value;

        var dev = RawHidProtocol.ProbeAndLoad(pad, Endpoint)!;

        Assert.Equal(("1234:00AB", ProtocolKind.Via, "VIA v12"), (dev.Id, dev.Proto.Kind, dev.Proto.BadgeText));
        Assert.Equal((2, 4, 2, 0), (dev.Rows, dev.Cols, dev.LayerCount, dev.ActiveLayer));
        Assert.Equal(["0,0", "0,1", "0,2", "1,0", "1,2"], dev.Keys.Select(k => $"{k.Row},{k.Col}"));
        // Column 3 becomes protected, and the 0x7E00 on layer 1 becomes a protected layer cell.
        // Cell (1,1), zero on both layers, is not made a key.
        Assert.Equal(["0,3", "1,3"], dev.ProtectedCells.Order());
        Assert.Equal(["1,0,2"], dev.ProtectedLayerCells);
        Assert.Equal([0x0007, 0x0000, 0x0008, 0x00F1], dev.Keymap[0][1]);
        Assert.Equal("Knob 0", Assert.Single(dev.Encoders).Name);
        Assert.Equal([0x00AC, 0x00AB], dev.EncoderMap[1][0]);
        // With cw true the second entry of the pair is returned.
        Assert.Equal(0x00AB, dev.GetEncoderKeycode(1, 0, cw: true));
        Assert.Equal((RgbProtocolKind.QmkRgblight, 120, 3, 1, 10, 200),
            (dev.Rgb.Kind, (int)dev.Rgb.Brightness, (int)dev.Rgb.Effect, (int)dev.Rgb.Speed, (int)dev.Rgb.Hue, (int)dev.Rgb.Sat));
    }

    [Fact]
    public void A_via_pad_before_protocol_0x0B_has_no_encoders_and_custom_channel_lighting_wins()
    {
        var pad = ViaPad();
        pad.ViaVersion = 0x0A;
        // Ids 0x0101 to 0x0104 carry effect, brightness, speed, and hue with saturation on the
        // custom channel, and are chosen over the 0x80 values that are also present.
        foreach (var (id, value) in new[] { (0x0101, new byte[] { 2 }), (0x0102, [90]), (0x0103, [3]), (0x0104, [43, 255]), (0x80, [200]), (0x81, [1]) })
            pad.Lighting[id] = value;

        var dev = RawHidProtocol.ProbeAndLoad(pad, Endpoint)!;

        // Protocol 0x0A is below 0x0B, so no encoders are read even though the pad holds encoder
        // codes.
        Assert.Empty(dev.Encoders);
        Assert.Equal((RgbProtocolKind.ViaCustomCh1, 2, 90, 3, 43, 255),
            (dev.Rgb.Kind, (int)dev.Rgb.Effect, (int)dev.Rgb.Brightness, (int)dev.Rgb.Speed, (int)dev.Rgb.Hue, (int)dev.Rgb.Sat));

        // A pad with no lighting answers the lighting requests as unknown.
        Assert.Equal(RgbProtocolKind.None, RawHidProtocol.ProbeAndLoad(ViaPad(), Endpoint)!.Rgb.Kind);
    }

    [Fact]
    public void A_vial_pad_loads_keys_from_its_definition_with_encoders_tap_dances_and_lighting()
    {
        var dev = RawHidProtocol.ProbeAndLoad(VialPad(), Endpoint)!;

        Assert.Equal((ProtocolKind.Vial, "Vial v6", 0x1122334455667788UL), (dev.Proto.Kind, dev.Proto.BadgeText, dev.Proto.Uid));
        Assert.Equal((2, 3, 1), (dev.Rows, dev.Cols, dev.ActiveLayer));
        Assert.Equal(["0,0@0,0 w1", "0,1@1,0 w2", "0,0@3,0 w1 decal", "1,2@1,1 w1"],
            dev.Keys.Select(k => $"{k.Row},{k.Col}@{k.X},{k.Y} w{k.W}{(k.Decal ? " decal" : "")}"));
        var knob = Assert.Single(dev.Encoders);
        Assert.Equal((1, "Knob"), (knob.Id, knob.Name));
        // The model's only knob is encoder 1, yet its pair sits at model index 0, copied from the
        // pad's EncoderMap[0][1].
        Assert.Equal([0x00AA, 0x00A9], dev.EncoderMap[0][0]);
        Assert.Equal(0x5600, dev.GetKeycode(0, 1, 2));
        Assert.Equal(["1,0,0"], dev.ProtectedLayerCells);
        Assert.Equal(2, dev.TapDanceCount);
        Assert.Equal((0x0029, 0x5221, 200), (dev.TapDances[0].OnTap, dev.TapDances[0].OnHold, (int)dev.TapDances[0].TappingTerm));
        Assert.Equal(175, dev.TapDances[1].TappingTerm);
        Assert.Equal((RgbProtocolKind.QmkRgblight, 150, 5, 3, 85, 200),
            (dev.Rgb.Kind, (int)dev.Rgb.Brightness, (int)dev.Rgb.Effect, (int)dev.Rgb.Speed, (int)dev.Rgb.Hue, (int)dev.Rgb.Sat));
    }

    [Fact]
    public void A_vial_pad_with_a_bad_definition_or_no_uid_loads_through_the_via_loader()
    {
        var pad = VialPad();
        // Uncompressed JSON fails to decode as a definition, so the pad is loaded as VIA. The
        // matrix is still 2x3, but no tap dances are read.
        pad.Definition = Encoding.UTF8.GetBytes(VialDefinition);
        var dev = RawHidProtocol.ProbeAndLoad(pad, Endpoint)!;
        Assert.Equal(ProtocolKind.Via, dev.Proto.Kind);
        Assert.Equal((2, 3), (dev.Rows, dev.Cols));
        Assert.Empty(dev.TapDances);

        pad = VialPad();
        // A zero UID also makes the pad load as VIA.
        pad.Uid = 0;
        Assert.Equal(ProtocolKind.Via, RawHidProtocol.ProbeAndLoad(pad, Endpoint)!.Proto.Kind);
    }

    [Fact]
    public void Staged_edits_reach_a_vial_pads_keymap_encoders_and_tap_dances()
    {
        var pad = VialPad();
        var dev = RawHidProtocol.ProbeAndLoad(pad, Endpoint)!;
        dev.SetKeycode(0, 0, 1, 0x0113);
        dev.SetKeycode(1, 1, 2, 0x00A8);
        // (1,0,0) is a protected layer cell, so the pad keeps 0x5F80 there.
        dev.SetKeycode(1, 0, 0, 0x0004);
        dev.SetKeycode(0, 1, 1, 0x0009);
        // These writes land in the pad's EncoderMap[1][1], because model index 0 is encoder 1; cw
        // false fills the first slot.
        dev.SetEncoderKeycode(1, 0, cw: false, 0x0050);
        dev.SetEncoderKeycode(1, 0, cw: true, 0x004F);
        dev.TapDances[1].OnTapHold = 0x0104;

        var (ok, ops, error) = RawHidProtocol.ApplyDeviceMappings(pad, dev, Endpoint);

        Assert.True(ok, error);
        // 2 tap dances, 3 keys on layer 0 and 2 on layer 1 (one protected), 2 slots of 1 encoder on each layer.
        Assert.Equal(2 + 5 + 4, ops);
        Assert.Equal([0x0004, 0x0113, 0x0000], pad.Keymap[0][0]);
        Assert.Equal(0x00A8, pad.Keymap[1][1][2]);
        Assert.Equal(0x5F80, pad.Keymap[1][0][0]);
        // (1,1) is no key in the definition, so it is not written.
        Assert.Equal(0x0000, pad.Keymap[0][1][1]);
        Assert.Equal([0x0050, 0x004F], pad.EncoderMap[1][1]);
        Assert.Equal([0x0004, 0x0005, 0x0006, 0x0104, 175], pad.TapDances[1]);
    }

    /// <summary>Passes requests on to a pad, but answers the read of one tap dance with a failure status.</summary>
    private sealed class TapDanceReadFails(SimulatedPad pad, byte index) : IRawHidBackend, IRawHidSession
    {
        public IRawHidSession? OpenSession(RawHidEndpointInfo endpoint) => this;

        public byte[]? Send(byte[] request, int timeoutMs) =>
            request is [0xFE, 0x0D, 0x01, var i] && i == index ? [0xFF] : pad.OpenSession(Endpoint)!.Send(request, timeoutMs);

        public void Dispose()
        {
        }
    }

    [Fact]
    public void A_tap_dance_that_fails_to_read_leaves_the_other_slots_as_they_were()
    {
        var pad = VialPad();
        // Slot 0 is loaded from a failed read, and the apply goes to the pad directly. Neither pad
        // slot may change, so the failed slot is not overwritten from the model.
        var dev = RawHidProtocol.ProbeAndLoad(new TapDanceReadFails(pad, 0), Endpoint)!;

        var (ok, _, error) = RawHidProtocol.ApplyDeviceMappings(pad, dev, Endpoint);

        Assert.True(ok, error);
        Assert.Equal([0x0029, 0x5221, 0x0000, 0x0000, 200], pad.TapDances[0]);
        Assert.Equal([0x0004, 0x0005, 0x0006, 0x0007, 175], pad.TapDances[1]);
    }

    [Fact]
    public void Via_writes_skip_protected_cells_and_stop_at_the_first_failure_with_the_count_done()
    {
        var pad = ViaPad();
        var dev = RawHidProtocol.ProbeAndLoad(pad, Endpoint)!;
        dev.SetKeycode(0, 0, 0, 0x0010);
        // (0,0,3) is protected, so the pad keeps 0x00F1 there.
        dev.SetKeycode(0, 0, 3, 0x0011);
        dev.SetEncoderKeycode(0, 0, cw: true, 0x0052);

        var (ok, ops, error) = RawHidProtocol.ApplyDeviceMappings(pad, dev, Endpoint);
        Assert.True(ok, error);
        // Five keys on two layers less the protected (1,0,2), then two slots of one encoder per layer.
        Assert.Equal(9 + 4, ops);
        Assert.Equal([0x0010, 0x0005, 0x0006, 0x00F1], pad.Keymap[0][0]);
        Assert.Equal(0x7E00, pad.Keymap[1][0][2]);
        Assert.Equal([0x00AA, 0x0052], pad.EncoderMap[0][0]);

        // The pad is reflashed with a one-row matrix, so the first write to row 1 is refused.
        pad.Keymap = Map(2, 1, 4);
        (ok, ops, error) = RawHidProtocol.ApplyDeviceMappings(pad, dev, Endpoint);
        Assert.False(ok);
        // The three row-0 keys of layer 0 are written before the write to (1,0) fails, and the
        // count reports only those.
        Assert.Equal((3, "Failed writing L0 (1,0)"), (ops, error));
    }

    [Fact]
    public void Lighting_is_written_for_both_kinds_and_saved_only_when_asked()
    {
        var pad = VialPad();
        // Speed is not set, so only effect, brightness, and hue with saturation are checked.
        var rgb = new RgbState { Kind = RgbProtocolKind.QmkRgblight, Effect = 7, Brightness = 40, Hue = 170, Sat = 255 };
        RawHidProtocol.WriteRgb(pad, Endpoint, rgb, save: false);
        // Order of the check: effect from 0x81, brightness from 0x80, hue and saturation from
        // 0x83.
        Assert.Equal([7, 40, 170, 255], pad.Lighting[0x81].Concat(pad.Lighting[0x80]).Concat(pad.Lighting[0x83]));
        // Without save, nothing reaches SavedLighting.
        Assert.Empty(pad.SavedLighting);
        RawHidProtocol.WriteRgb(pad, Endpoint, rgb, save: true);
        Assert.Equal([170, 255], pad.SavedLighting[0x83]);

        var custom = ViaPad();
        foreach (var id in new[] { 0x0101, 0x0102, 0x0103 }) custom.Lighting[id] = [0];
        custom.Lighting[0x0104] = [0, 0];
        rgb.Kind = RgbProtocolKind.ViaCustomCh1;
        RawHidProtocol.WriteRgb(custom, Endpoint, rgb, save: true);
        Assert.Equal([7, 40, 170, 255], custom.Lighting[0x0101].Concat(custom.Lighting[0x0102]).Concat(custom.Lighting[0x0104]));
        // Saving on the custom channel stores the effect under 0x0101.
        Assert.Equal([7], custom.SavedLighting[0x0101]);

        rgb.Kind = RgbProtocolKind.None;
        rgb.Effect = 9;
        RawHidProtocol.WriteRgb(custom, Endpoint, rgb, save: true);
        // With Kind None nothing is written: the pad keeps effect 7 although the model now holds
        // 9.
        Assert.Equal([7], custom.Lighting[0x0101]);
    }

    [Fact]
    public void A_busy_pad_is_not_loaded_and_refuses_writes()
    {
        var pad = ViaPad();
        var dev = RawHidProtocol.ProbeAndLoad(pad, Endpoint)!;
        // Busy is set after loading, so dev is a valid model while the pad refuses new sessions.
        pad.Busy = true;

        Assert.Null(RawHidProtocol.ProbeAndLoad(pad, Endpoint));
        // A failed open reports zero operations and an error naming the endpoint's product string.
        Assert.Equal((false, 0, "Could not open Test Pad over RawHID (close Vial if open)."),
            RawHidProtocol.ApplyDeviceMappings(pad, dev, Endpoint));
    }
}
