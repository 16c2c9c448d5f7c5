/*
 * Turns a KLE-style JSON layout array into positioned keys and a list of encoder ids. Rows are
 * read in order. Property objects move a running cursor and set the size and decal flag of the
 * next key only. String legends either add a key at the cursor or record an encoder, and both
 * advance the cursor. Keys are returned in reading order.
 */
using System.Text.Json;

namespace MacropadHud.Core;

/// <summary>KLE JSON parser.</summary>
public static class KleParser
{
    public static (List<PhysicalKey> Keys, List<int> EncoderIndices) Parse(JsonElement keymapArray)
    {
        var keys = new List<PhysicalKey>();
        var encoderIds = new SortedSet<int>();
        // Non-array input yields two empty lists rather than an error.
        if (keymapArray.ValueKind != JsonValueKind.Array)
            return (keys, []);

        // The Y cursor is kept across rows, so "y" offsets add up: a row with {"y":0.5} after two
        // plain rows sits at 2.5.
        double cursorY = 0;

        foreach (var row in keymapArray.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Array) continue;
            // X, size and decal reset at the start of each row.
            double cursorX = 0, w = 1, h = 1;
            bool decal = false;

            foreach (var item in row.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                {
                    // "x" and "y" are relative offsets added to the cursor. "w" and "h" are
                    // absolute and last for one key: {"x":0.5,"w":2},"0,1","0,2" puts 0,1 at X 0.5
                    // width 2 and 0,2 at X 2.5 width 1.
                    if (item.TryGetProperty("x", out var xEl) && xEl.TryGetDouble(out var xv)) cursorX += xv;
                    if (item.TryGetProperty("y", out var yEl) && yEl.TryGetDouble(out var yv)) cursorY += yv;
                    if (item.TryGetProperty("w", out var wEl) && wEl.TryGetDouble(out var wv)) w = wv;
                    if (item.TryGetProperty("h", out var hEl) && hEl.TryGetDouble(out var hv)) h = hv;
                    if (item.TryGetProperty("d", out var dEl) && dEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        decal = dEl.GetBoolean();
                    continue;
                }
                // Numbers and other values are ignored and do not move the cursor.
                if (item.ValueKind != JsonValueKind.String) continue;

                var raw = item.GetString() ?? "";
                var lines = raw.Split('\n');
                var label = lines.Length > 0 ? lines[0].Trim() : "";

                // Encoder roles: any legend line after the first reading 'e' marks an encoder.
                bool isEncoderRole = lines.Skip(1).Any(ln => ln.Trim() == "e");
                if (isEncoderRole)
                {
                    var parts = label.Split(',');
                    // Only the first part of an "id,n" label is parsed. The SortedSet drops
                    // duplicate ids and keeps them ascending.
                    if (parts.Length == 2 &&
                        int.TryParse(parts[0].Trim(), out int encoderId))
                    {
                        encoderIds.Add(encoderId);
                    }
                    // An encoder still takes up its width but adds no key.
                    cursorX += w;
                    w = 1;
                    h = 1;
                    decal = false;
                    continue;
                }

                if (label.Contains(','))
                {
                    var parts = label.Split(',');
                    // "2,3" gives Row 2, Col 3. Labels like "a,b" or "1,2,3" add nothing, but the
                    // cursor still advances.
                    if (parts.Length == 2 &&
                        int.TryParse(parts[0].Trim(), out int row2) &&
                        int.TryParse(parts[1].Trim(), out int col))
                    {
                        keys.Add(new PhysicalKey(row2, col, cursorX, cursorY, w, h, decal));
                    }
                }
                else if (decal)
                {
                    // A decal with no matrix position is placed as r0c0 with Decal set.
                    keys.Add(new PhysicalKey(0, 0, cursorX, cursorY, w, h, true));
                }

                cursorX += w;
                w = 1;
                h = 1;
                decal = false;
            }

            cursorY += 1;
        }

        // Sorts by Y, then X. Keys at identical positions have no guaranteed order.
        keys.Sort((a, b) => a.Y.CompareTo(b.Y) != 0 ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
        return (keys, encoderIds.ToList());
    }
}
