using System.Text.Json;
using System.Text.Json.Nodes;

namespace MacropadHud.Core;

/// <summary>
/// Layout backups in the shape of Vial's .vil files: "layout" [layer][row][col], "encoder_layout"
/// [layer][encoder][ccw, cw] and "tap_dance" [[onTap, onHold, onDoubleTap, onTapHold, term]].
/// </summary>
public static class BackupCodec
{
    /// <summary>
    /// This is per user, in roaming application data.
    /// </summary>
    public static string AutoBackupsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Macropad HUD", "Backups");

    private static readonly JsonSerializerOptions PrettyOptions = new() { WriteIndented = true };

    public static string SerializeBackup(DeviceModel dev)
    {
        // RestoreIntoDevice reads with the same flag, so a backup reads back as written only into
        // a pad with the same setting.
        var legacy = dev.Proto.IsVialLegacyMouse;
        string Expr(ushort code) => KeycodeCatalog.FormatExpression(code, legacy);

        // The arrays follow the device size; 2 layers of 2 by 2 give 8 layout strings. The tapping
        // term is written as a plain number.
        var root = new JsonObject
        {
            ["version"] = 1,
            ["uid"] = dev.Proto.Uid,
            ["layout"] = new JsonArray(Enumerable.Range(0, dev.LayerCount).Select(l =>
                (JsonNode)new JsonArray(Enumerable.Range(0, dev.Rows).Select(r =>
                    (JsonNode)new JsonArray(Enumerable.Range(0, dev.Cols)
                        .Select(c => (JsonNode)Expr(dev.GetKeycode(l, r, c))).ToArray())).ToArray())).ToArray()),
            ["encoder_layout"] = new JsonArray(Enumerable.Range(0, dev.LayerCount).Select(l =>
                (JsonNode)new JsonArray(Enumerable.Range(0, dev.Encoders.Count).Select(e =>
                    (JsonNode)new JsonArray(Expr(dev.GetEncoderKeycode(l, e, false)), Expr(dev.GetEncoderKeycode(l, e, true))))
                    .ToArray())).ToArray()),
            ["tap_dance"] = new JsonArray(dev.TapDances.Select(td =>
                (JsonNode)new JsonArray(Expr(td.OnTap), Expr(td.OnHold), Expr(td.OnDoubleTap), Expr(td.OnTapHold), td.TappingTerm))
                .ToArray()),
        };
        return root.ToJsonString(PrettyOptions);
    }

    /// <summary>
    /// Fills the model only; flashing is a separate Apply. Cells outside the device, protected
    /// cells, -1 (no key) and entries that do not parse are skipped.
    /// </summary>
    public static (bool Ok, string Message) RestoreIntoDevice(string json, DeviceModel dev)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(json); }
        catch (JsonException ex) { return (false, "Could not read the backup: " + ex.Message); }
        if (root is not JsonObject obj || obj["layout"] is not JsonArray layout)
            return (false, "This file has no \"layout\" section, so it is not a layout backup.");

        var legacy = dev.Proto.IsVialLegacyMouse;
        int keys = 0, encoderSlots = 0, tapDances = 0;

        // Math.Min drops anything in the file beyond the device size. Whatever the file leaves out
        // keeps its current code, and entries that are not arrays are skipped.
        for (var l = 0; l < Math.Min(layout.Count, dev.LayerCount); l++)
        {
            if (layout[l] is not JsonArray rows) continue;
            for (var r = 0; r < Math.Min(rows.Count, dev.Rows); r++)
            {
                if (rows[r] is not JsonArray cols) continue;
                for (var c = 0; c < Math.Min(cols.Count, dev.Cols); c++)
                {
                    // Protected cells keep their code even when the file has a valid one, and they
                    // are not counted.
                    if (dev.IsCellProtected(l, r, c) || ReadCode(cols[c], legacy) is not { } code) continue;
                    dev.SetKeycode(l, r, c, code);
                    keys++;
                }
            }
        }

        if (obj["encoder_layout"] is JsonArray encLayout)
        {
            for (var l = 0; l < Math.Min(encLayout.Count, dev.LayerCount); l++)
            {
                if (encLayout[l] is not JsonArray encs) continue;
                for (var e = 0; e < Math.Min(encs.Count, dev.Encoders.Count); e++)
                {
                    if (encs[e] is not JsonArray dirs) continue;
                    // Slot 0 is counter-clockwise and slot 1 clockwise; any further entries are
                    // ignored.
                    for (var slot = 0; slot < Math.Min(2, dirs.Count); slot++)
                    {
                        if (ReadCode(dirs[slot], legacy) is not { } code) continue;
                        dev.SetEncoderKeycode(l, e, slot == 1, code);
                        encoderSlots++;
                    }
                }
            }
        }

        if (obj["tap_dance"] is JsonArray tds)
        {
            // An entry is counted once it is an array, even if none of its fields could be read.
            for (var i = 0; i < Math.Min(tds.Count, dev.TapDances.Count); i++)
            {
                if (tds[i] is not JsonArray entry) continue;
                var td = dev.TapDances[i];
                if (entry.Count > 0 && ReadCode(entry[0], legacy) is { } onTap) td.OnTap = onTap;
                if (entry.Count > 1 && ReadCode(entry[1], legacy) is { } onHold) td.OnHold = onHold;
                if (entry.Count > 2 && ReadCode(entry[2], legacy) is { } onDoubleTap) td.OnDoubleTap = onDoubleTap;
                if (entry.Count > 3 && ReadCode(entry[3], legacy) is { } onTapHold) td.OnTapHold = onTapHold;
                // The term goes through ReadCode as well, so it has to be a number from 0 to 65535
                // or a string that parses.
                if (entry.Count > 4 && ReadCode(entry[4], legacy) is { } term) td.TappingTerm = term;
                tapDances++;
            }
        }

        // Set whenever a layout section was found, even if nothing was restored. Refused files
        // return before reaching this line.
        dev.Dirty = true;
        return (true, $"Restored {keys} keys, {encoderSlots} encoder slots and {tapDances} tap dances into {dev.DisplayName} — click Apply to flash.");
    }

    /// <summary>
    /// Writes the layout before a preset overwrites it. Failures throw, so the caller can refuse
    /// to apply without a backup.
    /// </summary>
    public static void CreateAutoBackup(DeviceModel dev, string presetId)
    {
        var dir = DeviceBackupFolder(dev);
        Directory.CreateDirectory(dir);
        // The UTC stamp leads the name, so file names sort in the order they were written.
        var file = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{PresetLibrary.SanitizeSlug(presetId)}.json";
        File.WriteAllText(Path.Combine(dir, file), SerializeBackup(dev));
    }

    public static string? FindLatestAutoBackup(DeviceModel dev)
    {
        var dir = DeviceBackupFolder(dev);
        if (!Directory.Exists(dir)) return null;
        // Names are compared ordinally, so the leading stamp decides the order and the newest file
        // comes first.
        return Directory.EnumerateFiles(dir, "*.json").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).FirstOrDefault();
    }

    // "1234:00AB" is not a valid folder name on Windows, so the colon becomes a hyphen.
    private static string DeviceBackupFolder(DeviceModel dev) => Path.Combine(AutoBackupsRoot, dev.Id.Replace(':', '-'));

    /// <summary>An entry is an expression string or a number; -1 and anything unparsable give null.</summary>
    private static ushort? ReadCode(JsonNode? node, bool legacy)
    {
        if (node is not JsonValue value) return null;
        if (value.TryGetValue<string>(out var expr)) return KeycodeCatalog.ParseExpression(expr, legacy);
        // Numbers outside 0 to 65535 give null, and that includes -1, which Vial uses for no key.
        if (value.TryGetValue<long>(out var number) && number is >= 0 and <= ushort.MaxValue) return (ushort)number;
        return null;
    }
}
