// Stand-in: a simulated Vial or VIA macropad. It is not a real device; it keeps a pad's state in
// memory and answers the raw HID requests RawHidProtocol sends, so loading, flashing and lighting
// run on machines without a pad.
using MacropadHud.Core;

namespace MacropadHud.Stubs;

/// <summary>
/// A pad's firmware state. A VIA pad leaves the Vial fields empty; a Vial pad sets VialVersion,
/// Uid and the XZ-compressed Definition.
/// </summary>
public sealed class SimulatedPad : IRawHidBackend
{
    public int ViaVersion { get; set; } = 0x0C;
    public int LayerCount { get; set; } = 4;

    /// <summary>[layer][row][col]; its size is the pad's matrix.</summary>
    public ushort[][][] Keymap { get; set; } = [];

    /// <summary>[layer][encoder id][direction byte].</summary>
    public ushort[][][] EncoderMap { get; set; } = [];

    /// <summary>
    /// Lighting values by id: 0x80–0x83 for rgblight, 0x0101–0x0104 for custom channel 1 (channel
    /// in the high byte). A pad without an id answers its requests as unknown.
    /// </summary>
    public Dictionary<int, byte[]> Lighting { get; } = new();

    /// <summary>What a save request last stored in the pad's EEPROM.</summary>
    public Dictionary<int, byte[]> SavedLighting { get; } = new();

    public uint VialVersion { get; set; }
    public ulong Uid { get; set; }
    public byte[]? Definition { get; set; }

    /// <summary>Per entry: onTap, onHold, onDoubleTap, onTapHold, tapping term.</summary>
    public List<ushort[]> TapDances { get; } = new();

    /// <summary>True while another program holds the pad, so it cannot be opened.</summary>
    public bool Busy { get; set; }

    private bool IsVial => Definition is not null;

    public IRawHidSession? OpenSession(RawHidEndpointInfo endpoint) => Busy ? null : new Session(this);

    private sealed class Session(SimulatedPad pad) : IRawHidSession
    {
        public byte[]? Send(byte[] request, int timeoutMs)
        {
            var reply = new byte[32];
            Array.Copy(request, reply, Math.Min(request.Length, 32));
            return pad.Handle(reply) ? reply : Unknown(reply);
        }

        public void Dispose()
        {
        }

        // VIA firmware answers a request it does not know with 0xFF in byte 0 and the rest echoed.
        private static byte[] Unknown(byte[] reply)
        {
            reply[0] = 0xFF;
            return reply;
        }
    }

    /// <summary>Answers in place, as firmware rewrites the report buffer; false for an unknown request.</summary>
    private bool Handle(byte[] r)
    {
        switch (r[0])
        {
            case 0x01:
                r[1] = (byte)(ViaVersion >> 8);
                r[2] = (byte)ViaVersion;
                return true;
            case 0x11:
                r[1] = (byte)LayerCount;
                return true;
            case 0x04 when InMap(Keymap, r[1], r[2], r[3]):
                PutBigEndian(r, 4, Keymap[r[1]][r[2]][r[3]]);
                return true;
            case 0x05 when InMap(Keymap, r[1], r[2], r[3]):
                Keymap[r[1]][r[2]][r[3]] = (ushort)((r[4] << 8) | r[5]);
                return true;
            case 0x14 when InMap(EncoderMap, r[1], r[2], r[3]):
                PutBigEndian(r, 4, EncoderMap[r[1]][r[2]][r[3]]);
                return true;
            case 0x15 when InMap(EncoderMap, r[1], r[2], r[3]):
                EncoderMap[r[1]][r[2]][r[3]] = (ushort)((r[4] << 8) | r[5]);
                return true;
            case 0x07 or 0x08 or 0x09:
                return HandleLighting(r);
            case 0xFE when IsVial:
                return HandleVial(r);
            default:
                return false;
        }
    }

    /// <summary>
    /// rgblight values are addressed by their id in byte 1 (0x80–0x83), value from byte 2; channel
    /// 1 values by channel in byte 1 and id in byte 2, value from byte 3.
    /// </summary>
    private bool HandleLighting(byte[] r)
    {
        if (r[0] == 0x09)
        {
            foreach (var (id, value) in Lighting)
                if (r[1] == 0x01 ? id >> 8 == 0x01 : id >= 0x80 && id <= 0x83)
                    SavedLighting[id] = (byte[])value.Clone();
            return true;
        }
        var (key, at) = r[1] >= 0x80 ? ((int)r[1], 2) : ((r[1] << 8) | r[2], 3);
        if (!Lighting.TryGetValue(key, out var current)) return false;
        if (r[0] == 0x07)
            Lighting[key] = r[at..(at + current.Length)];
        else
            current.CopyTo(r, at);
        return true;
    }

    private bool HandleVial(byte[] r)
    {
        switch (r[1])
        {
            case 0x00:
                Array.Clear(r);
                PutLittleEndian(r, 0, VialVersion, 4);
                PutLittleEndian(r, 4, Uid, 8);
                return true;
            case 0x01:
                Array.Clear(r);
                PutLittleEndian(r, 0, (ulong)Definition!.Length, 4);
                return true;
            case 0x02:
            {
                var offset = (long)(r[2] | (r[3] << 8) | (r[4] << 16) | (r[5] << 24)) * 32;
                Array.Clear(r);
                if (offset < Definition!.Length)
                    Array.Copy(Definition, offset, r, 0, Math.Min(32, Definition.Length - offset));
                return true;
            }
            case 0x03 when InMap(EncoderMap, r[2], r[3], 1):
            {
                var (layer, id) = (r[2], r[3]);
                Array.Clear(r);
                PutBigEndian(r, 0, EncoderMap[layer][id][0]);
                PutBigEndian(r, 2, EncoderMap[layer][id][1]);
                return true;
            }
            case 0x04 when InMap(EncoderMap, r[2], r[3], r[4]):
                EncoderMap[r[2]][r[3]][r[4]] = (ushort)((r[5] << 8) | r[6]);
                return true;
            case 0x0D:
                return HandleTapDance(r);
            default:
                return false;
        }
    }

    /// <summary>Tap-dance fields travel little-endian; byte 0 of a reply is the status, 0 for success.</summary>
    private bool HandleTapDance(byte[] r)
    {
        var op = r[2];
        var index = r[3];
        if (op == 0x00)
        {
            Array.Clear(r);
            r[0] = (byte)TapDances.Count;
            return true;
        }
        if (op is not (0x01 or 0x02)) return false;
        if (index >= TapDances.Count)
        {
            Array.Clear(r);
            r[0] = 0xFF;
            return true;
        }
        if (op == 0x01)
        {
            Array.Clear(r);
            for (var i = 0; i < 5; i++) PutLittleEndian(r, 1 + 2 * i, TapDances[index][i], 2);
        }
        else
        {
            for (var i = 0; i < 5; i++) TapDances[index][i] = (ushort)(r[4 + 2 * i] | (r[5 + 2 * i] << 8));
            Array.Clear(r);
        }
        return true;
    }

    private static bool InMap(ushort[][][] map, int a, int b, int c) =>
        a < map.Length && b < map[a].Length && c < map[a][b].Length;

    private static void PutBigEndian(byte[] r, int at, ushort value)
    {
        r[at] = (byte)(value >> 8);
        r[at + 1] = (byte)value;
    }

    private static void PutLittleEndian(byte[] r, int at, ulong value, int bytes)
    {
        for (var i = 0; i < bytes; i++) r[at + i] = (byte)(value >> (8 * i));
    }
}
