/*
 * Reads a keyboard's configuration over RawHID into a DeviceModel, and writes key mappings and
 * lighting back to it. ProbeAndLoad opens one session, checks the protocol version reply and reads
 * the layer count. It then sends a Vial probe: a nonzero uid with version 6 or lower routes to the
 * definition-driven Vial loader, and anything else goes to the VIA loader, which infers the matrix
 * by scanning. ApplyDeviceMappings and WriteRgb each open and dispose their own session. Every
 * request passes 250 as the Send timeout argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MacropadHud.Core;

public static class RawHidProtocol
{
    /// <summary>
    /// Builds a jagged [d0][d1][d2] array of zeroes. When d1 or d2 is zero the inner arrays are
    /// empty, so a device with no encoders gets an empty encoder list on each layer.
    /// </summary>
    private static ushort[][][] Alloc3D(int d0, int d1, int d2)
    {
        var arr = new ushort[d0][][];
        for (int i = 0; i < d0; i++)
        {
            arr[i] = new ushort[d1][];
            for (int j = 0; j < d1; j++)
                arr[i][j] = new ushort[d2];
        }
        return arr;
    }

    /// <summary>
    /// Returns null when the session cannot open, or when the version reply has fewer than 3 bytes
    /// or does not echo 0x01. If the Vial loader returns null, the VIA loader runs on the same open
    /// session.
    /// </summary>
    public static DeviceModel? ProbeAndLoad(IRawHidBackend backend, RawHidEndpointInfo endpoint)
    {
        using var session = backend.OpenSession(endpoint);
        if (session == null) return null;

        byte[]? resp = session.Send([0x01], 250);
        if (resp == null || resp.Length < 3 || resp[0] != 0x01) return null;

        // The version is big-endian, so resp[1]=0x00 and resp[2]=0x0C give 12.
        int viaVersion = (resp[1] << 8) | resp[2];
        int layerCount = 4; // default

        // Get layer count
        byte[]? counts = session.Send([0x11], 250);
        // The layer count reply is used only when it echoes 0x11 and its count is in 1..32. A
        // missing, zero or larger count keeps 4 layers.
        if (counts != null && counts.Length >= 2 && counts[0] == 0x11)
        {
            if (counts[1] > 0 && counts[1] <= 32)
                layerCount = counts[1];
        }

        // Vial probe: 0xFE 0x00
        byte[]? vialProbe = session.Send([0xFE, 0x00], 250);
        // The probe reply needs 12 bytes: a 4-byte version and an 8-byte uid. Both are
        // little-endian, so byte 4 is the uid's lowest byte.
        if (vialProbe != null && vialProbe.Length >= 12)
        {
            uint vialVersion = (uint)(vialProbe[0] | (vialProbe[1] << 8) | (vialProbe[2] << 16) | (vialProbe[3] << 24));
            ulong uid = 0;
            for (int i = 0; i < 8; i++)
                uid |= ((ulong)vialProbe[4 + i]) << (i * 8);

            if (uid != 0 && vialVersion <= 6)
            {
                var device = LoadVialDevice(session, endpoint, viaVersion, (int)vialVersion, uid, layerCount);
                if (device != null) return device;
            }
        }

        // Also reached when the Vial loader gave up partway through. The VIA path then reads
        // everything again from scratch.
        return LoadViaDevice(session, endpoint, viaVersion, layerCount);
    }

    /// <summary>
    /// Returns null only if the definition size, a block fetch, decompression or the matrix
    /// dimensions fail. Failed keymap, encoder, tap dance or lighting reads leave zeroes or
    /// defaults in place instead.
    /// </summary>
    private static DeviceModel? LoadVialDevice(IRawHidSession s, RawHidEndpointInfo endpoint, int viaVersion, int vialVersion, ulong uid, int layerCount)
    {
        // Parse vial.json definition
        byte[]? sizeResp = s.Send([0xFE, 0x01], 250);
        if (sizeResp == null || sizeResp.Length < 4) return null;
        // The size is little-endian and must be in 1..65535.
        int size = sizeResp[0] | (sizeResp[1] << 8) | (sizeResp[2] << 16) | (sizeResp[3] << 24);
        if (size <= 0 || size >= (1 << 16)) return null;

        var payload = new byte[size];
        uint block = 0;
        // Blocks are requested by a 32-bit index sent little-endian in bytes 2..5. Each reply
        // gives at most 32 bytes, fewer at the end: a size of 70 reads blocks 0, 1 and 2 and
        // copies 32, 32 and 6 bytes.
        for (int off = 0; off < size;)
        {
            byte[]? pk = s.Send([0xFE, 0x02, (byte)(block & 0xFF), (byte)((block >> 8) & 0xFF), (byte)((block >> 16) & 0xFF), (byte)((block >> 24) & 0xFF)], 250);
            if (pk == null) return null;
            int n = Math.Min(size - off, Math.Min(32, pk.Length));
            Array.Copy(pk, 0, payload, off, n);
            off += n;
            block++;
        }

        // The assembled payload is XZ-compressed JSON. If decompression returns null, the whole
        // load fails.
        byte[]? defJson = XzDecompressor.Decompress(payload);
        if (defJson == null) return null;

        using var doc = JsonDocument.Parse(defJson);
        var root = doc.RootElement;
        if (!root.TryGetProperty("matrix", out var matrixEl) || !matrixEl.TryGetProperty("rows", out var rowsEl) || !matrixEl.TryGetProperty("cols", out var colsEl))
            return null;

        int rows = rowsEl.GetInt32();
        int cols = colsEl.GetInt32();
        var physKeys = new List<PhysicalKey>();
        var encoderIds = new List<int>();

        // layouts.keymap is optional. Without it there are no physical keys or encoders, so no
        // keymap cells are read and all stay zero.
        if (root.TryGetProperty("layouts", out var layoutsEl) && layoutsEl.TryGetProperty("keymap", out var keymapEl))
        {
            var parsedKeys = KleParser.Parse(keymapEl);
            physKeys = parsedKeys.Keys;
            encoderIds = parsedKeys.EncoderIndices;
        }

        // Decal entries are skipped for reads, but the model's Keys still holds every parsed key,
        // decals included.
        var activeKeys = physKeys.Where(k => !k.Decal).ToList();

        // Read keymap
        var keymap = Alloc3D(layerCount, rows, cols);
        var protectedInLayerCells = new HashSet<string>();
        for (int ly = 0; ly < layerCount; ly++)
        {
            foreach (var k in activeKeys)
            {
                // Keys outside the declared matrix are skipped so the array indices stay in
                // bounds, and their cells are never read.
                if (k.Row >= rows || k.Col >= cols) continue;
                byte[]? resp = s.Send([0x04, (byte)ly, (byte)k.Row, (byte)k.Col], 250);
                if (resp != null && resp.Length >= 6)
                {
                    // The keycode is big-endian in bytes 4-5, so 0x00,0x04 gives 0x0004.
                    // Firmware-custom keycodes are recorded as "layer,row,col" strings in
                    // ProtectedLayerCells.
                    ushort kv = (ushort)((resp[4] << 8) | resp[5]);
                    keymap[ly][k.Row][k.Col] = kv;
                    if (DeviceModel.IsFirmwareCustomKeycode(kv, viaVersion))
                        protectedInLayerCells.Add($"{ly},{k.Row},{k.Col}");
                }
            }
        }

        // Encoders map
        int encCount = encoderIds.Count;
        // Encoder slots are indexed by position in encoderIds, not by encoder id. The id eid goes
        // only into the request, so writes must send enc.Id, not the slot index.
        var encoderMap = Alloc3D(layerCount, encCount, 2);
        for (int ly = 0; ly < layerCount; ly++)
        {
            for (int ei = 0; ei < encCount; ei++)
            {
                int eid = encoderIds[ei];
                byte[]? resp = s.Send([0xFE, 0x03, (byte)ly, (byte)eid], 250);
                if (resp != null && resp.Length >= 4)
                {
                    // The encoder reply is big-endian with no echo byte to check. Slot 0 holds the
                    // value that ApplyDeviceMappings writes with direction byte 0x00 (its
                    // counter-clockwise value), and slot 1 the one written with 0x01.
                    encoderMap[ly][ei][0] = (ushort)((resp[0] << 8) | resp[1]);
                    encoderMap[ly][ei][1] = (ushort)((resp[2] << 8) | resp[3]);
                }
            }
        }

        var encoders = encoderIds.Select(eid =>
        {
            // A click position is given only when there is exactly one encoder and exactly one
            // active key; that key becomes the knob's click cell. A lone encoder is named "Knob",
            // and several are named by id.
            PhysicalKey? pk = encCount == 1 && activeKeys.Count == 1 ? activeKeys[0] : null;
            return new PhysicalEncoder(eid, encCount == 1 ? "Knob" : $"Knob {eid}", pk?.Row, pk?.Col);
        }).ToList();

        // Check Tap Dances
        int tapDanceCount = 0;
        var tapDances = new List<TapDanceData>();
        byte[]? tdMax = s.Send([0xFE, 0x0D, 0x00], 250);
        if (tdMax != null && tdMax.Length >= 4)
        {
            // The count is byte 0 of a reply that must be at least 4 bytes long.
            tapDanceCount = tdMax[0];
            // Only the first 16 entries are read, but TapDanceCount keeps the count the device
            // reported. Reading stops at the first entry that fails, so each entry read keeps its
            // index as its device slot when written back.
            for (int i = 0; i < Math.Min(tapDanceCount, 16); i++)
            {
                byte[]? got = s.Send([0xFE, 0x0D, 0x01, (byte)i], 250);
                // An entry is accepted only with status byte 0x00 and 10 data bytes. Unlike
                // keycodes, these fields are little-endian: got[1]=0x04 and got[2]=0x00 give
                // 0x0004.
                if (got != null && got.Length >= 11 && got[0] == 0x00)
                {
                    tapDances.Add(new TapDanceData
                    {
                        OnTap = (ushort)(got[1] | (got[2] << 8)),
                        OnHold = (ushort)(got[3] | (got[4] << 8)),
                        OnDoubleTap = (ushort)(got[5] | (got[6] << 8)),
                        OnTapHold = (ushort)(got[7] | (got[8] << 8)),
                        TappingTerm = (ushort)(got[9] | (got[10] << 8))
                    });
                }
                else break;
            }
        }

        var rgb = new RgbState();
        // Only the two listed lighting values trigger RGB reads. A missing or different value
        // leaves rgb as constructed.
        string lightingStr = root.TryGetProperty("lighting", out var l) ? l.GetString() ?? "" : "";
        if (lightingStr == "qmk_rgblight" || lightingStr == "qmk_backlight_rgblight")
        {
            rgb.Kind = RgbProtocolKind.QmkRgblight;
            
            // Each query is 0x08 plus a value id, and the value starts at byte 2. LastOnEffect
            // changes only for a nonzero effect, so it keeps a lit effect while the effect is 0.
            byte[]? br = s.Send([0x08, 0x80], 250);
            if (br != null && br.Length >= 3) rgb.Brightness = br[2];

            byte[]? eff = s.Send([0x08, 0x81], 250);
            if (eff != null && eff.Length >= 3)
            {
                rgb.Effect = eff[2];
                if (eff[2] != 0) rgb.LastOnEffect = eff[2];
            }

            byte[]? spd = s.Send([0x08, 0x82], 250);
            if (spd != null && spd.Length >= 3) rgb.Speed = spd[2];

            byte[]? color = s.Send([0x08, 0x83], 250);
            if (color != null && color.Length >= 4)
            {
                rgb.Hue = color[2];
                rgb.Sat = color[3];
            }
        }

        // ActiveLayer starts at 1 when there is more than one layer, otherwise 0. The VIA path
        // always starts at 0.
        return new DeviceModel
        {
            Id = endpoint.Id,
            Vid = endpoint.Vid,
            Pid = endpoint.Pid,
            Manufacturer = endpoint.Manufacturer,
            Product = endpoint.Product,
            Serial = endpoint.Serial,
            Proto = new DeviceProtocol(ProtocolKind.Vial, viaVersion, vialVersion, uid),
            Connected = true,
            LiveRead = true,
            Rows = rows,
            Cols = cols,
            LayerCount = layerCount,
            Keys = physKeys,
            Encoders = encoders,
            TapDanceCount = tapDanceCount,
            Keymap = keymap,
            EncoderMap = encoderMap,
            TapDances = tapDances,
            Rgb = rgb,
            ActiveLayer = layerCount > 1 ? 1 : 0,
            ProtectedLayerCells = protectedInLayerCells
        };
    }

    /// <summary>
    /// With no definition, the matrix size is inferred from layer 0 over a 6x16 probe grid. This
    /// loader never returns null; failed reads just leave zeroes.
    /// </summary>
    private static DeviceModel? LoadViaDevice(IRawHidSession s, RawHidEndpointInfo endpoint, int viaVersion, int layerCount)
    {
        const int probeRows = 6;
        const int probeCols = 16;

        int actualRows = 0;
        int actualCols = 0;
        var raw = new ushort[probeRows, probeCols];
        // Within a row, probing stops at the first failed or non-echoed reply. A cell counts as
        // used unless it is 0 or 0xFFFF. Empty rows are tolerated only until r exceeds
        // actualRows+1: with only row 0 used, row 1 continues and row 2 stops the scan.
        for (int r = 0; r < probeRows; r++)
        {
            bool any = false;
            for (int c = 0; c < probeCols; c++)
            {
                byte[]? resp = s.Send([0x04, 0x00, (byte)r, (byte)c], 250);
                if (resp == null || resp.Length < 6 || resp[0] != 0x04) break;
                ushort kv = (ushort)((resp[4] << 8) | resp[5]);
                raw[r, c] = kv;
                if (kv == 0 || kv == 0xFFFF) continue;
                any = true;
                actualRows = Math.Max(actualRows, r);
                actualCols = Math.Max(actualCols, c);
            }
            if (!any && r > actualRows + 1) break;
        }

        // Each dimension is one past the highest used index, with a minimum of 1. Cols is the
        // widest used column across all rows. Layer 0 is copied from the probe grid, and the other
        // layers are read fresh.
        int rows = Math.Max(actualRows + 1, 1);
        int cols = Math.Max(actualCols + 1, 1);
        var keymap = Alloc3D(layerCount, rows, cols);
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                keymap[0][r][c] = raw[r, c];
        for (int ly = 1; ly < layerCount; ly++)
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    byte[]? resp = s.Send([0x04, (byte)ly, (byte)r, (byte)c], 250);
                    if (resp != null && resp.Length >= 6 && resp[0] == 0x04)
                        keymap[ly][r][c] = (ushort)((resp[4] << 8) | resp[5]);
                }

        var protectedCells = new HashSet<string>();
        var protectedInLayerCells = new HashSet<string>();
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                ushort first = keymap[0][r][c];
                // A cell is protected on every layer, stored as "row,col", when its layer-0
                // keycode is 0xF1 or 0xF2 and every layer holds that same value. Separately, each
                // firmware-custom keycode adds its own "layer,row,col" entry.
                if (first is 0xF1 or 0xF2 && Enumerable.Range(0, layerCount).All(l => keymap[l][r][c] == first))
                    protectedCells.Add($"{r},{c}");
                for (int l = 0; l < layerCount; l++)
                    if (DeviceModel.IsFirmwareCustomKeycode(keymap[l][r][c], viaVersion))
                        protectedInLayerCells.Add($"{l},{r},{c}");
            }
        }

        int encoderCount = 0;
        // Encoders are probed only for version 0x0B and above, on layer 0 with ids 0-5. The first
        // failed or non-echoed reply stops the probe. The count is one past the highest id with a
        // nonzero binding, so a binding only on id 2 gives 3.
        if (viaVersion >= 0x0B)
        {
            const int probeEnc = 6;
            for (int id = 0; id < probeEnc; id++)
            {
                byte[]? ccw = s.Send([0x14, 0x00, (byte)id, 0x00], 250);
                byte[]? cw = s.Send([0x14, 0x00, (byte)id, 0x01], 250);
                if (ccw == null || cw == null || ccw.Length < 6 || cw.Length < 6 || ccw[0] != 0x14 || cw[0] != 0x14)
                    break;
                ushort a = (ushort)((ccw[4] << 8) | ccw[5]);
                ushort b = (ushort)((cw[4] << 8) | cw[5]);
                if (a != 0 || b != 0) encoderCount = id + 1;
            }
        }

        // Every layer is read for each counted encoder. A failed pair of reads leaves zeroes, and
        // no echo byte is checked here.
        var encoderMap = Alloc3D(layerCount, encoderCount, 2);
        for (int ly = 0; ly < layerCount; ly++)
            for (int eid = 0; eid < encoderCount; eid++)
            {
                byte[]? ccw = s.Send([0x14, (byte)ly, (byte)eid, 0x00], 250);
                byte[]? cw = s.Send([0x14, (byte)ly, (byte)eid, 0x01], 250);
                if (ccw != null && cw != null && ccw.Length >= 6 && cw.Length >= 6)
                {
                    encoderMap[ly][eid][0] = (ushort)((ccw[4] << 8) | ccw[5]);
                    encoderMap[ly][eid][1] = (ushort)((cw[4] << 8) | cw[5]);
                }
            }

        var encoders = new List<PhysicalEncoder>();
        var claimed = new HashSet<string>();
        // These are bottom-row columns that are not protected and hold a value other than 0 or 1
        // on some layer. Exactly 3 encoders, 5 rows and columns [0, 1] select the layout with two
        // knobs clicking at (4,0) and (4,1) plus a wheel. Their cells are claimed so they are not
        // also listed as keys.
        var bottomEncoderCols = Enumerable.Range(0, cols)
            .Where(c => !protectedCells.Contains($"{rows - 1},{c}")
                        && Enumerable.Range(0, layerCount).Any(l => { var v = keymap[l][rows - 1][c]; return v != 0 && v != 1; }))
            .ToList();
        if (encoderCount == 3 && rows == 5 && bottomEncoderCols.SequenceEqual([0, 1]))
        {
            encoders.Add(new PhysicalEncoder(0, "Knob 0", 4, 0));
            encoders.Add(new PhysicalEncoder(1, "Knob 1", 4, 1));
            encoders.Add(new PhysicalEncoder(2, "Wheel", null, null));
            claimed.Add("4,0");
            claimed.Add("4,1");
        }
        else
        {
            for (int i = 0; i < encoderCount; i++)
                encoders.Add(new PhysicalEncoder(i, $"Knob {i}", null, null));
        }

        // Each cell that is neither protected nor claimed and is nonzero on any layer becomes a
        // key, placed by column and row with size 1.0.
        var keys = new List<PhysicalKey>();
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                string key = $"{r},{c}";
                if (protectedCells.Contains(key) || claimed.Contains(key)) continue;
                bool anyExists = Enumerable.Range(0, layerCount).Any(l => keymap[l][r][c] != 0);
                if (anyExists)
                    keys.Add(new PhysicalKey(r, c, c, r, 1.0, 1.0, false));
            }

        // Custom channel 1 value ids 1-4 are tried first, read from byte 3. They are accepted when
        // b1 echoes 0x08 and effect, brightness or hue is nonzero, and speed defaults to 0x02 if
        // its reply is unusable. Otherwise the rgblight queries are accepted only if brightness or
        // effect is nonzero, so all zeroes leave rgb unset.
        var rgb = new RgbState();
        byte[]? b1 = s.Send([0x08, 0x01, 0x01], 250);
        byte[]? b2 = s.Send([0x08, 0x01, 0x02], 250);
        byte[]? b3 = s.Send([0x08, 0x01, 0x03], 250);
        byte[]? b4 = s.Send([0x08, 0x01, 0x04], 250);
        if (b1 != null && b2 != null && b4 != null && b1.Length >= 4 && b2.Length >= 4 && b4.Length >= 5 && b1[0] == 0x08
            && (b1[3] != 0 || b2[3] != 0 || b4[3] != 0))
        {
            rgb.Kind = RgbProtocolKind.ViaCustomCh1;
            rgb.Effect = b1[3];
            if (b1[3] != 0) rgb.LastOnEffect = b1[3];
            rgb.Brightness = b2[3];
            rgb.Speed = (b3 != null && b3.Length >= 4) ? b3[3] : (byte)0x02;
            rgb.Hue = b4[3];
            rgb.Sat = b4[4];
        }
        else
        {
            byte[]? br = s.Send([0x08, 0x80], 250);
            byte[]? eff = s.Send([0x08, 0x81], 250);
            if (br != null && eff != null && br.Length >= 3 && eff.Length >= 3 && br[0] == 0x08)
            {
                if (br[2] != 0 || eff[2] != 0)
                {
                    rgb.Kind = RgbProtocolKind.QmkRgblight;
                    rgb.Brightness = br[2];
                    rgb.Effect = eff[2];
                    if (eff[2] != 0) rgb.LastOnEffect = eff[2];
                    byte[]? spd = s.Send([0x08, 0x82], 250);
                    if (spd != null && spd.Length >= 3) rgb.Speed = spd[2];
                    byte[]? color = s.Send([0x08, 0x83], 250);
                    if (color != null && color.Length >= 4)
                    {
                        rgb.Hue = color[2];
                        rgb.Sat = color[3];
                    }
                }
            }
        }

        return new DeviceModel
        {
            Id = endpoint.Id,
            Vid = endpoint.Vid,
            Pid = endpoint.Pid,
            Manufacturer = endpoint.Manufacturer,
            Product = endpoint.Product,
            Serial = endpoint.Serial,
            Proto = new DeviceProtocol(ProtocolKind.Via, viaVersion),
            Connected = true,
            LiveRead = true,
            Rows = rows,
            Cols = cols,
            LayerCount = layerCount,
            Keys = keys,
            Encoders = encoders,
            Keymap = keymap,
            EncoderMap = encoderMap,
            Rgb = rgb,
            ActiveLayer = 0,
            ProtectedCells = protectedCells,
            ProtectedLayerCells = protectedInLayerCells
        };
    }

    /// <summary>
    /// Writes tap dances (Vial only), then keymap cells, then encoders. It returns at the first
    /// failure with the count of successful writes, and earlier writes stay on the device. Each tap
    /// dance or cell counts 1 and each encoder counts 2 per layer.
    /// </summary>
    public static (bool Ok, int OpCount, string? Error) ApplyDeviceMappings(IRawHidBackend backend, DeviceModel device, RawHidEndpointInfo endpoint)
    {
        using var s = backend.OpenSession(endpoint);
        if (s == null) return (false, 0, $"Could not open {device.DisplayName} over RawHID (close Vial if open).");
        int ops = 0;

        if (device.Proto.IsVial && device.TapDances.Count > 0)
        {
            for (int i = 0; i < device.TapDances.Count; i++)
            {
                var td = device.TapDances[i];
                // The list index is the device slot, and fields are sent little-endian, matching
                // how they were read. Only a null reply counts as failure.
                var resp = s.Send([0xFE, 0x0D, 0x02, (byte)i, (byte)(td.OnTap & 0xFF), (byte)(td.OnTap >> 8),
                                   (byte)(td.OnHold & 0xFF), (byte)(td.OnHold >> 8), (byte)(td.OnDoubleTap & 0xFF), (byte)(td.OnDoubleTap >> 8),
                                   (byte)(td.OnTapHold & 0xFF), (byte)(td.OnTapHold >> 8), (byte)(td.TappingTerm & 0xFF), (byte)(td.TappingTerm >> 8)], 250);
                if (resp == null) return (false, ops, $"Failed writing Tap Dance {i}");
                ops++;
            }
        }

        // Key writes are limited to non-decal keys plus encoder click cells. If that set is empty,
        // every unprotected matrix cell is written.
        var onlyKeys = new HashSet<string>(device.Keys.Where(k => !k.Decal).Select(k => $"{k.Row},{k.Col}"));
        foreach (var enc in device.Encoders)
            if (enc.ClickRow.HasValue && enc.ClickCol.HasValue)
                onlyKeys.Add($"{enc.ClickRow.Value},{enc.ClickCol.Value}");

        for (int layer = 0; layer < device.LayerCount; layer++)
        {
            for (int r = 0; r < device.Rows; r++)
            {
                for (int c = 0; c < device.Cols; c++)
                {
                    string key = $"{r},{c}";
                    if (device.IsCellProtected(layer, r, c)) continue;
                    if (onlyKeys.Count > 0 && !onlyKeys.Contains(key)) continue;

                    ushort kc = device.GetKeycode(layer, r, c);
                    // The keycode is sent big-endian, and the reply must echo 0x05.
                    var resp = s.Send([0x05, (byte)layer, (byte)r, (byte)c, (byte)(kc >> 8), (byte)(kc & 0xFF)], 250);
                    if (resp == null || resp.Length == 0 || resp[0] != 0x05) return (false, ops, $"Failed writing L{layer} ({r},{c})");
                    ops++;
                }
            }
        }

        for (int layer = 0; layer < device.LayerCount; layer++)
        {
            for (int ei = 0; ei < device.Encoders.Count; ei++)
            {
                var enc = device.Encoders[ei];
                var ccw = device.GetEncoderKeycode(layer, ei, false);
                var cw = device.GetEncoderKeycode(layer, ei, true);
                // Both branches address the encoder by enc.Id and send the slot's false value with
                // direction 0x00. Vial needs only non-null replies, while VIA (0x15) also needs
                // each reply to echo 0x15.
                if (device.Proto.IsVial)
                {
                    var r1 = s.Send([0xFE, 0x04, (byte)layer, (byte)enc.Id, 0x00, (byte)(ccw >> 8), (byte)(ccw & 0xFF)], 250);
                    var r2 = s.Send([0xFE, 0x04, (byte)layer, (byte)enc.Id, 0x01, (byte)(cw >> 8), (byte)(cw & 0xFF)], 250);
                    if (r1 == null || r2 == null) return (false, ops, $"Failed writing Vial encoder {enc.Id} on L{layer}");
                    ops += 2;
                }
                else
                {
                    var r1 = s.Send([0x15, (byte)layer, (byte)enc.Id, 0x00, (byte)(ccw >> 8), (byte)(ccw & 0xFF)], 250);
                    var r2 = s.Send([0x15, (byte)layer, (byte)enc.Id, 0x01, (byte)(cw >> 8), (byte)(cw & 0xFF)], 250);
                    if (r1 == null || r2 == null || r1.Length == 0 || r2.Length == 0 || r1[0] != 0x15 || r2[0] != 0x15)
                        return (false, ops, $"Failed writing VIA encoder {enc.Id} on L{layer}");
                    ops += 2;
                }
            }
        }

        return (true, ops, null);
    }

    /// <summary>
    /// Does nothing when Kind is None or the session fails to open. Replies are ignored, and speed
    /// is never written. Effect, brightness and colour are sent in that order. When save is set,
    /// rgblight appends 0x09 and channel 1 appends 0x09 0x01.
    /// </summary>
    public static void WriteRgb(IRawHidBackend backend, RawHidEndpointInfo endpoint, RgbState rgb, bool save)
    {
        if (rgb.Kind == RgbProtocolKind.None) return;
        using var s = backend.OpenSession(endpoint);
        if (s == null) return;

        switch (rgb.Kind)
        {
            case RgbProtocolKind.QmkRgblight:
                s.Send([0x07, 0x81, rgb.Effect], 250);
                s.Send([0x07, 0x80, rgb.Brightness], 250);
                s.Send([0x07, 0x83, rgb.Hue, rgb.Sat], 250);
                if (save) s.Send([0x09], 250);
                break;
            case RgbProtocolKind.ViaCustomCh1:
                s.Send([0x07, 0x01, 0x01, rgb.Effect], 250);
                s.Send([0x07, 0x01, 0x02, rgb.Brightness], 250);
                s.Send([0x07, 0x01, 0x04, rgb.Hue, rgb.Sat], 250);
                if (save) s.Send([0x09, 0x01], 250);
                break;
        }
    }
}
