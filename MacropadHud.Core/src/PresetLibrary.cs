/*
 * Manages keymap presets for a macropad: it loads bundled and user-saved JSON presets into one
 * catalog, filters them for a device, writes a chosen preset onto a DeviceModel, captures the
 * device's current keymap back into a preset, and exchanges presets with a community server over
 * HTTP. Loading merges bundled files with user files keyed by Id, so a user file with the same Id
 * replaces the bundled one. Each keycode ApplyPreset writes passes CheckExpressionSafety first,
 * and ValidatePresetSafety runs the same check to report problems instead of skipping them.
 * ApplyPreset ends by calling BuildOverlay so the device carries labels for what was written, and
 * CapturePreset reads those labels back when saving. Saved presets go to a file named from
 * SanitizeSlug of the Id, which DeleteCustomPreset relies on to find them.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MacropadHud.Core;

/// <summary>
/// Full preset library (Windows + macOS): bundled file presets plus %AppData%\Macropad HUD\Presets
/// custom saves.
/// </summary>
public static class PresetLibrary
{
    /// <summary>
    /// One client is reused for both community calls; its 12-second timeout makes a stalled request
    /// fail with an exception, which the callers catch and turn into an error result.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(12) };

    // Community preset server.
    // GET  /api/presets          -> { "community": [ ...presets ] }
    // POST /api/presets          -> publish
    public static string CommunityBaseUrl => Environment.GetEnvironmentVariable("MACROPAD_HUD_COMMUNITY_URL") ?? "https://keyatlas.example";

    /// <summary>
    /// Indented output is used only for files written by SaveCustomPreset; publishing serializes
    /// with default compact settings.
    /// </summary>
    private static readonly JsonSerializerOptions PrettyOptions = new() { WriteIndented = true };

    /// <summary>
    /// Matched against the whole trimmed expression text, ignoring case, before any parsing, so
    /// these names are refused even if the keycode parser would not recognize them. A token with
    /// extra text around it is not matched here; only the numeric checks in CheckCodeSafety then
    /// apply to it.
    /// </summary>
    private static readonly HashSet<string> BlockedTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "QK_BOOT", "QK_BOOTLOADER", "RESET", "QK_RBT", "QK_REBOOT",
        "EE_CLR", "EEP_RST", "EEPROM_RESET", "QK_CLEAR_EEPROM",
        "DB_TOGG", "DEBUG", "QK_DEBUG_TOGGLE", "QK_MAKE",
    };

    /// <summary>Returns null if safe; otherwise a human-readable reason.</summary>
    public static string? CheckExpressionSafety(string? raw, bool isVialLegacyMouse)
    {
        // Null becomes an empty string so the trim cannot fail; an empty or whitespace-only
        // expression is an unused slot and is reported as acceptable.
        var s = (raw ?? "").Trim();
        if (string.IsNullOrEmpty(s))
            return null;
        if (BlockedTokens.Contains(s))
            return $"Blocked bootloader/reset token \"{s}\"";

        // The device flag is passed through to the parser unchanged. An expression the parser
        // rejects is reported rather than treated as acceptable.
        var code = KeycodeCatalog.ParseExpression(s, isVialLegacyMouse);
        if (code is null)
            return $"Unrecognized QMK expression \"{s}\"";

        // The original text goes along only so the bootloader message can quote it.
        return CheckCodeSafety(code.Value, s);
    }

    /// <summary>
    /// Checks a numeric keycode against fixed blocked ranges, all inclusive, and returns the first
    /// matching reason or null. For example 0x7C05 lies in 0x7C00–0x7C0F and yields the
    /// bootloader/reset message, while 0x7020 is just past 0x701F and passes.
    /// </summary>
    public static string? CheckCodeSafety(ushort code, string expr)
    {
        if ((code >= 0x7C00 && code <= 0x7C0F) ||
            (code >= 0x5C00 && code <= 0x5C0F))
            return $"Blocked bootloader/reset keycode 0x{code:X4} (\"{expr}\")";

        if (code >= 0x7000 && code <= 0x701F)
            return $"Blocked QMK magic/EEPROM keycode 0x{code:X4}";

        if (code == 0x00F1 || code == 0x00F2)
            return $"Blocked hardware-reserved keycode 0x{code:X4}";

        if ((code >= 0x7E00 && code <= 0x7E1F) ||
            (code >= 0x7F40 && code <= 0x7F5F) ||
            (code >= 0x5F80 && code <= 0x5FFF))
            return $"Blocked firmware-custom QK_KB/QK_USER keycode 0x{code:X4}";

        // Codes outside every listed range are allowed, including 0, which ApplyPreset uses as its
        // replacement for rejected tap-dance fields.
        return null;
    }

    /// <summary>
    /// Walks every key cell, the first two slots of each encoder and all four tap-dance fields,
    /// collecting one message per rejected expression instead of stopping at the first. Unlike
    /// ApplyPreset it ignores device size, so cells past the device's rows, columns or layers are
    /// checked too.
    /// </summary>
    public static List<string> ValidatePresetSafety(DevicePreset preset, bool isVialLegacyMouse)
    {
        var issues = new List<string>();
        foreach (var layer in preset.Layers)
        {
            for (var r = 0; r < layer.Keys.Count; r++)
            {
                for (var c = 0; c < layer.Keys[r].Count; c++)
                {
                    var expr = layer.Keys[r][c].Trim();
                    if (string.IsNullOrEmpty(expr))
                        continue;
                    var safety = CheckExpressionSafety(expr, isVialLegacyMouse);
                    // Messages read like "L2 (0,3): reason", using the layer's own Index rather
                    // than its position in the list.
                    if (safety is not null)
                        issues.Add($"L{layer.Index} ({r},{c}): {safety}");
                }
            }

            if (layer.Encoders is not null)
            {
                for (var e = 0; e < layer.Encoders.Count; e++)
                {
                    // Only slots 0 and 1 are checked, matching the two directions ApplyPreset
                    // writes; any further entries are ignored.
                    for (var slot = 0; slot < Math.Min(2, layer.Encoders[e].Count); slot++)
                    {
                        var expr = layer.Encoders[e][slot].Trim();
                        if (string.IsNullOrEmpty(expr))
                            continue;
                        var safety = CheckExpressionSafety(expr, isVialLegacyMouse);
                        if (safety is not null)
                            issues.Add($"L{layer.Index} Enc {e}: {safety}");
                    }
                }
            }
        }

        if (preset.TapDances is not null)
        {
            foreach (var td in preset.TapDances)
            {
                // Slot numbers in the messages follow this order: 0 tap, 1 hold, 2 double tap, 3
                // tap-hold, the same order BuildOverlay uses for label keys. The fields are not
                // trimmed here because CheckExpressionSafety trims and accepts null itself.
                var fields = new[] { td.OnTap, td.OnHold, td.OnDoubleTap, td.OnTapHold };
                for (var i = 0; i < fields.Length; i++)
                {
                    var safety = CheckExpressionSafety(fields[i], isVialLegacyMouse);
                    if (safety is not null)
                        issues.Add($"TD({td.Index}) slot {i}: {safety}");
                }
            }
        }

        return issues;
    }

    /// <summary>GET community presets from the server; never throws.</summary>
    public static async Task<(bool Ok, List<DevicePreset> Presets, string? Error)> FetchCommunityPresetsAsync()
    {
        try
        {
            // GetStringAsync throws on a non-success status, so server errors also end in the
            // catch below with an empty list.
            var raw = await SharedHttp.GetStringAsync($"{CommunityBaseUrl}/api/presets?source=community");
            // Property matching is case-sensitive under default options, so only a top-level
            // "community" array is read; a JSON null body gives an empty list.
            var body = JsonSerializer.Deserialize<CommunityListResponse>(raw);
            var presets = body?.Community ?? new List<DevicePreset>();
            foreach (var p in presets)
            {
                // Flags are reset on arrival so server data cannot mark a preset as bundled, which
                // would sort it with the bundled group and make DeleteCustomPreset refuse it.
                p.BuiltIn = false;
                p.Community = true;
            }
            return (true, presets, null);
        }
        catch (Exception ex)
        {
            return (false, new List<DevicePreset>(), ex.Message);
        }
    }

    /// <summary>POST a validated preset to the community server. Server re-validates and may reject.</summary>
    public static async Task<(bool Ok, string? ShareUrl, string? Error)> PublishCommunityPresetAsync(
        DevicePreset preset, string author)
    {
        try
        {
            var clone = preset.DeepClone();
            clone.BuiltIn = false;
            clone.Community = true;
            // A blank author is published as "Community"; otherwise surrounding whitespace is
            // removed.
            clone.Author = string.IsNullOrWhiteSpace(author) ? "Community" : author.Trim();

            var content = new StringContent(JsonSerializer.Serialize(clone), Encoding.UTF8, "application/json");
            using var resp = await SharedHttp.PostAsync($"{CommunityBaseUrl}/api/presets", content);
            // The body is parsed even on failure statuses so a server error message can be shown;
            // a body that is not JSON throws and is reported through the catch with the exception
            // text.
            var respBody = JsonSerializer.Deserialize<CommunityPublishResponse>(await resp.Content.ReadAsStringAsync());
            // Success needs all three: a 2xx status, ok set to true and a non-empty share URL.
            // Otherwise the first server error is returned, or a message with the numeric status,
            // for example a 200 reply with ok true but no shareUrl gives "Upload rejected (200)".
            if (resp.IsSuccessStatusCode && respBody?.Ok == true && !string.IsNullOrEmpty(respBody.ShareUrl))
                return (true, respBody.ShareUrl, null);
            return (false, null, respBody?.Errors?.FirstOrDefault() ?? $"Upload rejected ({(int)resp.StatusCode})");
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Shape of the list reply; a missing property leaves the empty list from the initializer.
    /// </summary>
    private sealed class CommunityListResponse
    {
        [JsonPropertyName("community")]
        public List<DevicePreset> Community { get; set; } = new();
    }

    /// <summary>
    /// Shape of the publish reply; missing properties stay false or null, which counts as a
    /// rejection.
    /// </summary>
    private sealed class CommunityPublishResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("shareUrl")]
        public string? ShareUrl { get; set; }

        [JsonPropertyName("errors")]
        public List<string>? Errors { get; set; }
    }

    /// <summary>
    /// Per-user application data folder plus Macropad HUD and Presets; Path.Combine inserts the
    /// platform's separator.
    /// </summary>
    public static string UserPresetsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Macropad HUD", "Presets");

    /// <summary>
    /// Devices the skin registry does not recognize get the "generic" profile, which
    /// FilterForDevice and the knobx1 checks compare against.
    /// </summary>
    public static string ResolveDeviceProfile(DeviceModel device) =>
        HardwareSkinRegistry.ResolveSkinId(device) ?? "generic";

    /// <summary>
    /// Builds the full catalog: bundled presets first, then user presets, all keyed by Id ignoring
    /// case so a later file replaces an earlier one with the same Id. Files that fail to read or
    /// parse, or have no Id, are skipped silently.
    /// </summary>
    public static List<DevicePreset> LoadAllPresets(
        string? bundledRootOverride = null,
        string? userRootOverride = null)
    {
        var map = new Dictionary<string, DevicePreset>(StringComparer.OrdinalIgnoreCase);

        var bundledRoots = new List<string>();
        // An override directory is tried before the folder next to the application binaries.
        if (!string.IsNullOrWhiteSpace(bundledRootOverride))
            bundledRoots.Add(bundledRootOverride);
        bundledRoots.Add(Path.Combine(AppContext.BaseDirectory, "Presets"));

        foreach (var bundledRoot in bundledRoots)
        {
            if (!Directory.Exists(bundledRoot))
                continue;
            // Subfolders are searched too; among bundled files with equal Ids the one enumerated
            // last wins, and the file system API does not promise an enumeration order.
            foreach (var file in Directory.EnumerateFiles(bundledRoot, "*.json", SearchOption.AllDirectories))
            {
                try
                {
                    var preset = JsonSerializer.Deserialize<DevicePreset>(File.ReadAllText(file));
                    if (preset is not null && !string.IsNullOrWhiteSpace(preset.Id))
                    {
                        preset.BuiltIn = true;
                        map[preset.Id] = preset;
                    }
                }
                catch
                {
                    // Ignore malformed files so one bad preset does not block the catalog.
                }
            }
            // The first root that yields at least one preset ends the search, so a populated
            // override hides the default folder entirely; an override with no valid files falls
            // through to the default.
            if (map.Count > 0)
                break;
        }

        // User files load after bundled ones, so a custom preset that reuses a bundled Id replaces
        // it and is marked not built-in.
        var userRoot = userRootOverride ?? UserPresetsRoot;
        if (Directory.Exists(userRoot))
        {
            foreach (var file in Directory.EnumerateFiles(userRoot, "*.json", SearchOption.AllDirectories))
            {
                try
                {
                    var preset = JsonSerializer.Deserialize<DevicePreset>(File.ReadAllText(file));
                    if (preset is not null && !string.IsNullOrWhiteSpace(preset.Id))
                    {
                        preset.BuiltIn = false;
                        map[preset.Id] = preset;
                    }
                }
                catch
                {
                    // Ignore.
                }
            }
        }

        // Sort order: custom presets before bundled ones, then by GetAppSortOrder rank, app name,
        // Windows presets before others for the same app, and finally preset name.
        return map
            .Values
            .OrderBy(p => p.BuiltIn ? 1 : 0)
            .ThenBy(p => GetAppSortOrder(p.AppId))
            .ThenBy(p => p.AppName, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(p => p.Os.Equals("windows", StringComparison.OrdinalIgnoreCase))
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Ranks the listed app ids 0 to 7 regardless of case, so their presets group in that order;
    /// every other id ranks 10 and sorts after them by app name.
    /// </summary>
    internal static int GetAppSortOrder(string appId) => appId.ToLowerInvariant() switch
    {
        "t3code" => 0,
        "claude" => 1,
        "photoshop" => 2,
        "lightroom" => 3,
        "premiere" => 4,
        "resolve" => 5,
        "vscode" => 6,
        "figma" => 7,
        _ => 10,
    };

    /// <summary>
    /// Keeps presets for the device's resolved profile, plus custom presets with the generic
    /// profile on every device; bundled generic presets appear only when the device itself resolves
    /// to generic.
    /// </summary>
    public static List<DevicePreset> FilterForDevice(
        IEnumerable<DevicePreset> presets,
        DeviceModel device,
        string? osFilter = null,
        string? search = null)
    {
        var profile = ResolveDeviceProfile(device);
        var q = (search ?? "").Trim();
        return presets.Where(p =>
        {
            var matchesDevice =
                p.DeviceProfile.Equals(profile, StringComparison.OrdinalIgnoreCase) ||
                (profile == "generic" && p.DeviceProfile.Equals("generic", StringComparison.OrdinalIgnoreCase)) ||
                (!p.BuiltIn && p.DeviceProfile.Equals("generic", StringComparison.OrdinalIgnoreCase));
            if (!matchesDevice)
                return false;
            // A null, empty or "all" filter disables the OS test; otherwise the preset's Os must
            // equal it, ignoring case.
            if (!string.IsNullOrEmpty(osFilter) && !osFilter.Equals("all", StringComparison.OrdinalIgnoreCase) &&
                !p.Os.Equals(osFilter, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrEmpty(q))
            {
                // The search is one case-insensitive substring test over these fields joined by
                // spaces, so a query can span adjacent fields, for example the end of the name and
                // the start of the app name.
                var hay = $"{p.Name} {p.AppName} {p.Category} {p.OsDisplayName} {p.Description}";
                if (!hay.Contains(q, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }).ToList();
    }

    /// <summary>
    /// Builds the label map shown for a preset, keyed by strings such as "1,0,2" for layer 1, row
    /// 0, column 2. A label is stored only when both its expression and label are non-empty and the
    /// expression parses, and it records the parsed code next to the text.
    /// </summary>
    public static PresetLabelOverlay BuildOverlay(DevicePreset preset, bool isVialLegacyMouse)
    {
        var overlay = new PresetLabelOverlay
        {
            PresetId = preset.Id,
            PresetName = preset.Name,
            AppName = preset.AppName,
            Os = preset.Os,
            BuiltIn = preset.BuiltIn,
        };

        // Entries in the preset-level name list are applied first, by list position, and a layer's
        // own non-blank Name then overwrites the entry for its Index.
        if (preset.LayerNames is not null)
        {
            for (var i = 0; i < preset.LayerNames.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(preset.LayerNames[i]))
                    overlay.LayerNames[i] = preset.LayerNames[i];
            }
        }

        foreach (var layer in preset.Layers)
        {
            if (!string.IsNullOrWhiteSpace(layer.Name))
                overlay.LayerNames[layer.Index] = layer.Name;
            // A layer without its own OS takes the preset's, so every listed layer gets an entry.
            overlay.LayerOs[layer.Index] = layer.Os ?? preset.Os;

            if (layer.KeyLabels is not null)
            {
                // Bounds use the shorter of the key and label grids, so a label grid smaller than
                // the key grid leaves the extra keys unlabeled instead of failing.
                for (var r = 0; r < Math.Min(layer.Keys.Count, layer.KeyLabels.Count); r++)
                {
                    for (var c = 0; c < Math.Min(layer.Keys[r].Count, layer.KeyLabels[r].Count); c++)
                    {
                        var expr = layer.Keys[r][c].Trim();
                        var label = layer.KeyLabels[r][c].Trim();
                        if (string.IsNullOrEmpty(expr) || string.IsNullOrEmpty(label))
                            continue;
                        var code = KeycodeCatalog.ParseExpression(expr, isVialLegacyMouse);
                        if (code is null)
                            continue;
                        overlay.KeyLabels[$"{layer.Index},{r},{c}"] = new PresetSlotLabel(code.Value, label);
                        // Besides the exact slot, each layer keeps a code-to-label fallback;
                        // TryAdd keeps the first label seen for a code, so when two keys on a
                        // layer share a code the earlier row and column wins, and key labels take
                        // precedence over encoder labels within that layer.
                        if (!overlay.LayerCodeFallback.TryGetValue(layer.Index, out var fallback))
                            overlay.LayerCodeFallback[layer.Index] = fallback = new Dictionary<ushort, string>();
                        fallback.TryAdd(code.Value, label);
                    }
                }
            }

            if (layer.Encoders is null || layer.EncoderLabels is null)
                continue;
            for (var e = 0; e < Math.Min(layer.Encoders.Count, layer.EncoderLabels.Count); e++)
            {
                // At most two slots per encoder, bounded also by both the expression and label
                // lists.
                for (var slot = 0; slot < Math.Min(2, Math.Min(layer.Encoders[e].Count, layer.EncoderLabels[e].Count));
                     slot++)
                {
                    var expr = layer.Encoders[e][slot].Trim();
                    var label = layer.EncoderLabels[e][slot].Trim();
                    if (string.IsNullOrEmpty(expr) || string.IsNullOrEmpty(label))
                        continue;
                    var code = KeycodeCatalog.ParseExpression(expr, isVialLegacyMouse);
                    if (code is null)
                        continue;
                    overlay.EncoderLabels[$"{layer.Index},{e},{slot}"] = new PresetSlotLabel(code.Value, label);
                    if (!overlay.LayerCodeFallback.TryGetValue(layer.Index, out var fallback))
                        overlay.LayerCodeFallback[layer.Index] = fallback = new Dictionary<ushort, string>();
                    fallback.TryAdd(code.Value, label);
                }
            }
        }

        if (preset.TapDances is not null)
        {
            foreach (var td in preset.TapDances)
            {
                if (td.Labels is null)
                    continue;
                // Label positions follow this field order, so Labels[2] names the double-tap
                // action; tap-dance labels get no per-layer fallback.
                var fields = new[] { td.OnTap, td.OnHold, td.OnDoubleTap, td.OnTapHold };
                for (var i = 0; i < Math.Min(fields.Length, td.Labels.Count); i++)
                {
                    var expr = fields[i].Trim();
                    var label = td.Labels[i].Trim();
                    if (string.IsNullOrEmpty(expr) || string.IsNullOrEmpty(label))
                        continue;
                    var code = KeycodeCatalog.ParseExpression(expr, isVialLegacyMouse);
                    if (code is null)
                        continue;
                    overlay.TapDanceLabels[$"{td.Index},{i}"] = new PresetSlotLabel(code.Value, label);
                }
            }
        }

        return overlay;
    }

    /// <summary>
    /// Writes a preset onto the device model and returns the overlay it also stores on the device.
    /// Entries that cannot be placed are skipped and leave the device's existing keycode in place:
    /// layers outside the device's count, rows and columns beyond its size, empty cells, protected
    /// cells, and rejected or unparseable expressions.
    /// </summary>
    public static PresetLabelOverlay ApplyPreset(DevicePreset preset, DeviceModel dev)
    {
        var isVialLegacyMouse = dev.Proto.IsVialLegacyMouse;

        // Used only for tap dances, where each field must get some value because the whole entry
        // is replaced; a rejected or unparseable expression becomes 0.
        ushort SafeCode(string expr)
        {
            var safety = CheckExpressionSafety(expr, isVialLegacyMouse);
            if (safety is not null)
                return 0; // NOOP — never push dangerous firmware/bootloader codes
            return KeycodeCatalog.ParseExpression(expr, isVialLegacyMouse) ?? 0;
        }

        var profile = ResolveDeviceProfile(dev);
        foreach (var layer in preset.Layers)
        {
            var layerIndex = layer.Index;
            if (layerIndex < 0 || layerIndex >= dev.LayerCount)
                continue;

            for (var r = 0; r < Math.Min(dev.Rows, layer.Keys.Count); r++)
            {
                for (var c = 0; c < Math.Min(dev.Cols, layer.Keys[r].Count); c++)
                {
                    var expr = layer.Keys[r][c].Trim();
                    if (string.IsNullOrEmpty(expr))
                        continue;
                    // On the knobx1 profile the cell at row 0, column 0 is never written;
                    // CapturePreset also stores it as empty, so the two stay consistent.
                    if (profile == "knobx1" && r == 0 && c == 0)
                        continue;
                    if (dev.IsCellProtected(layerIndex, r, c))
                        continue;
                    // Unsafe expressions are skipped silently here; ValidatePresetSafety is the
                    // way to report them.
                    if (CheckExpressionSafety(expr, isVialLegacyMouse) is not null)
                        continue;
                    var code = KeycodeCatalog.ParseExpression(expr, isVialLegacyMouse);
                    if (code is not null)
                        dev.SetKeycode(layerIndex, r, c, code.Value);
                }
            }

            if (layer.Encoders is null)
                continue;
            for (var e = 0; e < Math.Min(dev.Encoders.Count, layer.Encoders.Count); e++)
            {
                // An encoder entry needs both items: ccw at index 0 is written with the flag false
                // and cw at index 1 with true, and a one-item entry is ignored. An empty or
                // rejected item leaves that side unchanged.
                if (layer.Encoders[e].Count < 2)
                    continue;
                var ccw = layer.Encoders[e][0].Trim();
                var cw = layer.Encoders[e][1].Trim();
                if (!string.IsNullOrEmpty(ccw) && CheckExpressionSafety(ccw, isVialLegacyMouse) is null)
                {
                    var code = KeycodeCatalog.ParseExpression(ccw, isVialLegacyMouse);
                    if (code is not null)
                        dev.SetEncoderKeycode(layerIndex, e, false, code.Value);
                }
                if (!string.IsNullOrEmpty(cw) && CheckExpressionSafety(cw, isVialLegacyMouse) is null)
                {
                    var code = KeycodeCatalog.ParseExpression(cw, isVialLegacyMouse);
                    if (code is not null)
                        dev.SetEncoderKeycode(layerIndex, e, true, code.Value);
                }
            }
        }

        // Tap dances are written only when the device reports slots; preset entries whose Index is
        // outside them are dropped.
        if (preset.TapDances is not null && dev.TapDances.Count > 0)
        {
            foreach (var td in preset.TapDances)
            {
                if (td.Index < 0 || td.Index >= dev.TapDances.Count)
                    continue;
                // The whole entry is replaced rather than merged field by field; a TappingTerm of
                // 0 is written as 200, while for example 150 stays 150.
                dev.TapDances[td.Index] = new TapDanceData
                {
                    OnTap = SafeCode(td.OnTap),
                    OnHold = SafeCode(td.OnHold),
                    OnDoubleTap = SafeCode(td.OnDoubleTap),
                    OnTapHold = SafeCode(td.OnTapHold),
                    TappingTerm = td.TappingTerm > 0 ? td.TappingTerm : (ushort)200,
                };
            }
        }

        // The overlay is rebuilt from the preset with the device's flag and stored on the device,
        // where CapturePreset later reads labels from it; Dirty marks the model as changed.
        var overlay = BuildOverlay(preset, isVialLegacyMouse);
        dev.PresetOverlay = overlay;
        dev.Dirty = true;
        return overlay;
    }

    /// <summary>
    /// Writes the preset as indented JSON to the root folder under the slug of its Id plus .json,
    /// creating the folder if needed and replacing any file of that name; the returned copy is
    /// flagged as custom. Ids that differ only in case or punctuation share a file, for example
    /// "My_Pad" and "my-pad" both become my-pad.json, so the later save overwrites the earlier.
    /// </summary>
    public static DevicePreset SaveCustomPreset(DevicePreset preset, string? userRootOverride = null)
    {
        var clone = preset.DeepClone();
        clone.BuiltIn = false;
        var root = userRootOverride ?? UserPresetsRoot;
        Directory.CreateDirectory(root);
        var file = Path.Combine(root, SanitizeSlug(clone.Id) + ".json");
        File.WriteAllText(file, JsonSerializer.Serialize(clone, PrettyOptions));
        return clone;
    }

    public static DevicePreset ClonePreset(
        DevicePreset source,
        string newName,
        string? appName = null,
        string? os = null,
        string? userRootOverride = null)
    {
        // A blank new name falls back to the source name plus " (Custom)", a blank app name keeps
        // the source app, and any OS other than macos, ignoring case, is stored as windows.
        var name = string.IsNullOrWhiteSpace(newName) ? source.Name + " (Custom)" : newName.Trim();
        var app = string.IsNullOrWhiteSpace(appName) ? source.AppName : appName.Trim();
        var osTag = (os ?? source.Os).Equals("macos", StringComparison.OrdinalIgnoreCase) ? "macos" : "windows";
        var clone = source.DeepClone();
        // The Id takes the first 8 hex digits of a fresh GUID, so repeated clones of the same
        // preset get distinct Ids and files, for example custom-generic-my-app-windows-1a2b3c4d.
        clone.Id = $"custom-{clone.DeviceProfile}-{SanitizeSlug(app)}-{osTag}-{Guid.NewGuid().ToString("N")[..8]}";
        clone.Name = name;
        clone.AppName = app;
        clone.AppId = SanitizeSlug(app);
        clone.Os = osTag;
        clone.BuiltIn = false;
        clone.Description = "Custom preset cloned from " + source.Name + ".";
        return SaveCustomPreset(clone, userRootOverride);
    }

    /// <summary>
    /// Snapshots the device's current layers, encoders and tap dances as text expressions and saves
    /// them as a custom preset. Passing overwriteCustomId reuses that Id, so SaveCustomPreset
    /// writes to the same file and replaces the earlier capture; otherwise a new Id is built as in
    /// ClonePreset.
    /// </summary>
    public static DevicePreset CapturePreset(
        DeviceModel dev,
        string name,
        string appName,
        string category,
        string os,
        string description,
        IReadOnlyDictionary<ushort, FocusAppBinding> focusMap,
        string? overwriteCustomId = null,
        string? userRootOverride = null)
    {
        var profile = ResolveDeviceProfile(dev);
        var isVialLegacyMouse = dev.Proto.IsVialLegacyMouse;
        var app = string.IsNullOrWhiteSpace(appName) ? "Custom" : appName.Trim();
        var osTag = os.Equals("macos", StringComparison.OrdinalIgnoreCase) ? "macos" : "windows";
        var id = string.IsNullOrWhiteSpace(overwriteCustomId)
            ? $"custom-{profile}-{SanitizeSlug(app)}-{osTag}-{Guid.NewGuid().ToString("N")[..8]}"
            : overwriteCustomId;

        var layers = new List<PresetLayer>();
        var layerNames = new List<string>();

        for (var layer = 0; layer < dev.LayerCount; layer++)
        {
            // The same inferred name goes into both the preset-level name list and the layer
            // itself.
            var layerName = dev.InferredLayerName(layer, focusMap);
            layerNames.Add(layerName);

            var keys = new List<List<string>>();
            var keyLabels = new List<List<string>>();
            for (var r = 0; r < dev.Rows; r++)
            {
                var rowKeys = new List<string>();
                var rowLabels = new List<string>();
                for (var c = 0; c < dev.Cols; c++)
                {
                    // Protected cells and the knobx1 corner are saved as empty strings, which
                    // ApplyPreset and ValidatePresetSafety skip, so reapplying the capture leaves
                    // those cells alone.
                    if (dev.IsCellProtected(layer, r, c) ||
                        (profile == "knobx1" && r == 0 && c == 0))
                    {
                        rowKeys.Add("");
                        rowLabels.Add("");
                        continue;
                    }

                    var code = dev.GetKeycode(layer, r, c);
                    rowKeys.Add(KeycodeCatalog.FormatExpression(code, isVialLegacyMouse));
                    // Labels are read from the overlay currently on the device, passing the live
                    // code; with no overlay every label is empty.
                    rowLabels.Add(dev.PresetOverlay?.GetKeyLabel(layer, r, c, code) ?? "");
                }
                keys.Add(rowKeys);
                keyLabels.Add(rowLabels);
            }

            var encoders = new List<List<string>>();
            var encoderLabels = new List<List<string>>();
            for (var e = 0; e < dev.Encoders.Count; e++)
            {
                var ccw = dev.GetEncoderKeycode(layer, e, false);
                var cw = dev.GetEncoderKeycode(layer, e, true);
                encoders.Add(new List<string>
                {
                    KeycodeCatalog.FormatExpression(ccw, isVialLegacyMouse),
                    KeycodeCatalog.FormatExpression(cw, isVialLegacyMouse),
                });
                encoderLabels.Add(new List<string>
                {
                    dev.PresetOverlay?.GetEncoderLabel(layer, e, false, ccw) ?? "",
                    dev.PresetOverlay?.GetEncoderLabel(layer, e, true, cw) ?? "",
                });
            }

            // A layer keeps the OS recorded by the current overlay when there is one, else the OS
            // chosen for this capture.
            var layerOs = dev.PresetOverlay is not null &&
                          dev.PresetOverlay.LayerOs.TryGetValue(layer, out var ov)
                ? ov
                : osTag;

            // Devices with no encoders store null encoder lists rather than empty ones.
            layers.Add(new PresetLayer
            {
                Index = layer,
                Name = layerName,
                Os = layerOs,
                Keys = keys,
                KeyLabels = keyLabels,
                Encoders = encoders.Count > 0 ? encoders : null,
                EncoderLabels = encoderLabels.Count > 0 ? encoderLabels : null,
            });
        }

        List<PresetTapDance>? tapDances = null;
        // Tap dances are saved only when the device has slots, with labels in the same tap, hold,
        // double tap, tap-hold order BuildOverlay reads.
        if (dev.TapDances.Count > 0)
        {
            tapDances = new List<PresetTapDance>();
            for (var td = 0; td < dev.TapDances.Count; td++)
            {
                var data = dev.TapDances[td];
                tapDances.Add(new PresetTapDance
                {
                    Index = td,
                    OnTap = KeycodeCatalog.FormatExpression(data.OnTap, isVialLegacyMouse),
                    OnHold = KeycodeCatalog.FormatExpression(data.OnHold, isVialLegacyMouse),
                    OnDoubleTap = KeycodeCatalog.FormatExpression(data.OnDoubleTap, isVialLegacyMouse),
                    OnTapHold = KeycodeCatalog.FormatExpression(data.OnTapHold, isVialLegacyMouse),
                    TappingTerm = data.TappingTerm,
                    Labels = new List<string>
                    {
                        dev.PresetOverlay?.GetTapDanceLabel(td, 0, data.OnTap) ?? "",
                        dev.PresetOverlay?.GetTapDanceLabel(td, 1, data.OnHold) ?? "",
                        dev.PresetOverlay?.GetTapDanceLabel(td, 2, data.OnDoubleTap) ?? "",
                        dev.PresetOverlay?.GetTapDanceLabel(td, 3, data.OnTapHold) ?? "",
                    },
                });
            }
        }

        // A blank category becomes "Custom" and a blank description names the device; the name is
        // only trimmed, so a blank name is saved as empty.
        var preset = new DevicePreset
        {
            SchemaVersion = 1,
            Id = id,
            Name = name.Trim(),
            AppId = SanitizeSlug(app),
            AppName = app,
            Category = string.IsNullOrWhiteSpace(category) ? "Custom" : category.Trim(),
            Os = osTag,
            DeviceProfile = profile,
            Description = string.IsNullOrWhiteSpace(description) ? "Saved from " + dev.DisplayName + "." : description.Trim(),
            BuiltIn = false,
            LayerNames = layerNames,
            Layers = layers,
            TapDances = tapDances,
        };

        return SaveCustomPreset(preset, userRootOverride);
    }

    /// <summary>
    /// Refuses built-in presets and returns whether a file was deleted. It first tries the file
    /// name SaveCustomPreset would use; if that is absent it scans every JSON file under the root,
    /// including subfolders, and deletes the first whose Id matches ignoring case, skipping
    /// unreadable files.
    /// </summary>
    public static bool DeleteCustomPreset(DevicePreset preset, string? userRootOverride = null)
    {
        if (preset.BuiltIn)
            return false;
        var root = userRootOverride ?? UserPresetsRoot;
        var file = Path.Combine(root, SanitizeSlug(preset.Id) + ".json");
        if (File.Exists(file))
        {
            File.Delete(file);
            return true;
        }

        if (!Directory.Exists(root))
            return false;
        foreach (var path in Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories))
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<DevicePreset>(File.ReadAllText(path));
                if (loaded is not null && loaded.Id.Equals(preset.Id, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(path);
                    return true;
                }
            }
            catch
            {
                // Ignore.
            }
        }

        return false;
    }

    /// <summary>
    /// Lowercases the text, turns each run of characters other than a–z, 0–9 and hyphen into one
    /// hyphen and trims hyphens from both ends; for example "My App!" becomes "my-app", and text
    /// with no usable characters, like "!!!", becomes "preset".
    /// </summary>
    public static string SanitizeSlug(string text)
    {
        var slug = Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9-]+", "-").Trim('-');
        return string.IsNullOrEmpty(slug) ? "preset" : slug;
    }
}
