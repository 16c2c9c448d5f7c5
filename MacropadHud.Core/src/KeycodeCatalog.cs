/*
 * Translates between 16-bit Vial/QMK keycodes and text in three ways. ParseExpression turns typed
 * expressions into codes, FormatExpression turns codes back into expressions that parse to the
 * same value, and Decode turns codes into a title plus chord text. Decode relies on two maps the
 * caller builds beforehand. LoadWorkspaceShortcuts maps lowercased key strings from a keybindings
 * file to command titles, and LoadFocusApps maps codes from a hotkeys file to app bindings. Both
 * loaders return an empty or partial map instead of throwing when their file is missing or
 * malformed. BasicNames is the label table shared by the token map, the Focus loader, the
 * formatter and the decoder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MacropadHud.Core;

/// <summary>
/// Maps Vial / QMK 16-bit keycodes to human labels and verbose modifier expressions,
/// reads T3 Code keybindings and Focus hotkeys — shared by the setup TUI and HUD.
/// </summary>
public static class KeycodeCatalog
{
    /// <summary>
    /// HID usage → familiar name (what we label keys with in the HUD).
    /// </summary>
    public static readonly IReadOnlyDictionary<byte, string> BasicNames = new Dictionary<byte, string>
    {
        [0x04] = "A", [0x05] = "B", [0x06] = "C", [0x07] = "D", [0x08] = "E", [0x09] = "F",
        [0x0A] = "G", [0x0B] = "H", [0x0C] = "I", [0x0D] = "J", [0x0E] = "K", [0x0F] = "L",
        [0x10] = "M", [0x11] = "N", [0x12] = "O", [0x13] = "P", [0x14] = "Q", [0x15] = "R",
        [0x16] = "S", [0x17] = "T", [0x18] = "U", [0x19] = "V", [0x1A] = "W", [0x1B] = "X",
        [0x1C] = "Y", [0x1D] = "Z",
        [0x1E] = "1", [0x1F] = "2", [0x20] = "3", [0x21] = "4", [0x22] = "5", [0x23] = "6",
        [0x24] = "7", [0x25] = "8", [0x26] = "9", [0x27] = "0",
        [0x28] = "Enter", [0x29] = "Esc", [0x2A] = "Bksp", [0x2B] = "Tab", [0x2C] = "Space",
        [0x2D] = "-", [0x2E] = "=", [0x2F] = "[", [0x30] = "]", [0x31] = "\\", [0x33] = ";",
        [0x34] = "'", [0x35] = "`", [0x36] = ",", [0x37] = ".", [0x38] = "/", [0x39] = "Caps",
        [0x3A] = "F1", [0x3B] = "F2", [0x3C] = "F3", [0x3D] = "F4", [0x3E] = "F5", [0x3F] = "F6",
        [0x40] = "F7", [0x41] = "F8", [0x42] = "F9", [0x43] = "F10", [0x44] = "F11", [0x45] = "F12",
        [0x49] = "Ins", [0x4A] = "Home", [0x4B] = "PgUp", [0x4C] = "Del", [0x4D] = "End",
        [0x4E] = "PgDn", [0x4F] = "→", [0x50] = "←", [0x51] = "↓", [0x52] = "↑",
        [0x54] = "KP /", [0x55] = "KP *", [0x56] = "KP -", [0x57] = "KP +", [0x58] = "KP ↩",
        [0x59] = "KP 1", [0x5A] = "KP 2", [0x5B] = "KP 3", [0x5C] = "KP 4", [0x5D] = "KP 5",
        [0x5E] = "KP 6", [0x5F] = "KP 7", [0x60] = "KP 8", [0x61] = "KP 9", [0x62] = "KP 0",
        [0x63] = "KP .",
        [0x68] = "F13", [0x69] = "F14", [0x6A] = "F15", [0x6B] = "F16", [0x6C] = "F17",
        [0x6D] = "F18", [0x6E] = "F19", [0x6F] = "F20", [0x70] = "F21", [0x71] = "F22",
        [0x72] = "F23", [0x73] = "F24",
    };

    // ── picker catalog ───────────────────────────────────────────────────

    /// <summary>
    /// QMK code token or friendly alias → basic HID usage.
    /// </summary>
    private static readonly Dictionary<string, byte> QmkTokenToBasic = BuildTokenMap();

    /// <summary>
    /// Every basic key the picker exposes, in order.
    /// </summary>
    public static readonly (byte Basic, string Label)[] PickerBasicKeys =
    {
        (0x04, "A"), (0x05, "B"), (0x06, "C"), (0x07, "D"), (0x08, "E"), (0x09, "F"),
        (0x0A, "G"), (0x0B, "H"), (0x0C, "I"), (0x0D, "J"), (0x0E, "K"), (0x0F, "L"),
        (0x10, "M"), (0x11, "N"), (0x12, "O"), (0x13, "P"), (0x14, "Q"), (0x15, "R"),
        (0x16, "S"), (0x17, "T"), (0x18, "U"), (0x19, "V"), (0x1A, "W"), (0x1B, "X"),
        (0x1C, "Y"), (0x1D, "Z"),
        (0x1E, "1"), (0x1F, "2"), (0x20, "3"), (0x21, "4"), (0x22, "5"), (0x23, "6"),
        (0x24, "7"), (0x25, "8"), (0x26, "9"), (0x27, "0"),
        (0x28, "Enter"), (0x29, "Esc"), (0x2A, "Backspace"), (0x2B, "Tab"), (0x2C, "Space"),
        (0x2D, "-"), (0x2E, "="), (0x2F, "["), (0x30, "]"), (0x35, "`"), (0x38, "/"),
        (0x4B, "PgUp"), (0x4E, "PgDn"), (0x50, "←"), (0x4F, "→"), (0x52, "↑"), (0x51, "↓"),
        (0x3A, "F1"), (0x3B, "F2"), (0x3C, "F3"), (0x3D, "F4"), (0x3E, "F5"), (0x3F, "F6"),
        (0x40, "F7"), (0x41, "F8"), (0x42, "F9"), (0x43, "F10"), (0x44, "F11"), (0x45, "F12"),
        (0x68, "F13"), (0x69, "F14"), (0x6A, "F15"), (0x6B, "F16"), (0x6C, "F17"), (0x6D, "F18"),
        (0x6E, "F19"), (0x6F, "F20"), (0x70, "F21"), (0x71, "F22"), (0x72, "F23"), (0x73, "F24"),
    };

    /// <summary>
    /// Friendly action label for T3 workspace command ids.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> WorkspaceCommandTitles = new Dictionary<string, string>
    {
        ["chat.new"] = "New Thread",
        ["chat.newLocal"] = "New Local",
        ["chat.newWithoutProject"] = "Scratch Thread",
        ["thread.pin"] = "Pin Thread",
        ["thread.settle"] = "Settle Thread",
        ["thread.copyReference"] = "Copy Ref",
        ["thread.previous"] = "Prev Thread",
        ["thread.next"] = "Next Thread",
        ["thread.steerQueuedMessage"] = "Steer Queued",
        ["sidebar.toggle"] = "Sidebar",
        ["terminal.toggle"] = "Terminal",
        ["diff.toggle"] = "Diff Panel",
        ["preview.toggle"] = "Preview",
        ["rightPanel.toggle"] = "Right Panel",
        ["threadPanel.toggle"] = "Thread Details",
        ["modelPicker.toggle"] = "Model Picker",
        ["composer.effort"] = "Effort",
        ["composer.mode"] = "Permissions",
        ["composer.branch"] = "Git Branch",
        ["composer.workspace"] = "Workspace",
        ["composer.host"] = "Host",
        ["composer.dictation"] = "Dictation",
        ["composer.stash"] = "Stash Prompt",
        ["commandPalette.toggle"] = "Palette",
        ["filePicker.toggle"] = "File Picker",
        ["projectSearch.toggle"] = "Search Files",
        ["navigation.back"] = "Nav Back",
        ["navigation.forward"] = "Nav Forward",
        ["workspace.focusNext"] = "Next Pane",
        ["workspace.focusPrevious"] = "Prev Pane",
        ["editor.openFavorite"] = "Open Editor",
        ["preview.refresh"] = "Refresh",
        ["preview.zoomIn"] = "Zoom In",
        ["preview.zoomOut"] = "Zoom Out",
        ["preview.resetZoom"] = "Reset Zoom",
    };

    /// <summary>Path of the HUD's editable Focus-app config file.</summary>
    public static string FocusConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Macropad HUD", "focus-apps.json");

    /// <summary>
    /// Key → friendly command title from T3 Code's live keybindings.json.
    /// Only bindings whose command is in WorkspaceCommandTitles matter.
    /// </summary>
    public static Dictionary<string, string> LoadWorkspaceShortcuts()
    {
        // Keys are stored lowercased and the map also ignores case, so DecodeBase's lowercase
        // lookup strings such as "mod+shift+j" match however the file capitalizes them.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".t3", "userdata", "keybindings.json");
        // A missing file gives an empty map, so Decode simply shows plain key names.
        if (!File.Exists(path)) return map;
        try
        {
            // Parse errors jump to the catch below. The document is disposed when the try block
            // ends.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Only a top-level array is read; an object or any other root yields an empty map.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return map;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // Entries lacking either "key" or "command" are skipped without error.
                if (!item.TryGetProperty("key", out var keyEl) ||
                    !item.TryGetProperty("command", out var cmdEl)) continue;
                // GetString throws on a non-string value. The catch then abandons the remaining
                // entries but keeps those already added to the map.
                var key = keyEl.GetString();
                var cmd = cmdEl.GetString();
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(cmd)) continue;
                // Commands with no entry in WorkspaceCommandTitles are dropped, so only known
                // commands ever get a title.
                if (!WorkspaceCommandTitles.TryGetValue(cmd, out var title)) continue;
                // An absent or null "when" becomes an empty string, which counts as unconditional
                // in the check below.
                var when = item.TryGetProperty("when", out var whenEl) ? whenEl.GetString() ?? "" : "";
                var lowerKey = key.ToLowerInvariant();
                // The first binding for a key is always stored. A later one replaces it unless its
                // "when" mentions terminalFocus without the negated form, or is exactly
                // "previewFocus". Example: "mod+j" bound under "terminalFocus" and then under ""
                // ends with the second title, but in the reverse order the first title stays.
                if (!map.ContainsKey(lowerKey) ||
                    ((!when.Contains("terminalFocus") && when != "previewFocus") ||
                     when.Contains("!terminalFocus")))
                    map[lowerKey] = title;
            }
        }
        catch
        {
            // Missing or malformed file: fall back to key-only display.
        }
        // Also reached after a caught exception, returning whatever entries were collected before
        // the failure.
        return map;
    }

    /// <summary>
    /// 16-bit QMK code → Focus app, derived from focus-apps.json hotkeys
    /// (mod byte 01 CTRL, 02 SHIFT, 04 ALT, 08 META + base byte).
    /// </summary>
    public static Dictionary<ushort, FocusAppBinding> LoadFocusApps()
    {
        var map = new Dictionary<ushort, FocusAppBinding>();
        // FocusConfigPath is recomputed on each access; without the file the map is empty.
        if (!File.Exists(FocusConfigPath)) return map;

        // Reverse of BasicNames, ignoring case. Hotkey names must be written as those labels
        // ("Bksp", "PgUp", "KP 1", "F13"); other spellings such as "Backspace" make the entry be
        // skipped.
        var basicFromName = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        foreach (var (basic, name) in BasicNames)
            basicFromName[name] = basic;

        try
        {
            // Parse or type errors go to the catch, which keeps any bindings already added.
            using var doc = JsonDocument.Parse(File.ReadAllText(FocusConfigPath));
            // TryGetProperty throws on a root that is not an object; that exception also lands in
            // the catch and returns the empty map.
            if (!doc.RootElement.TryGetProperty("hotkeys", out var hk) ||
                hk.ValueKind != JsonValueKind.Array) return map;

            foreach (var h in hk.EnumerateArray())
            {
                var rawKey = h.TryGetProperty("key", out var kEl) ? kEl.GetString() : null;
                var app = h.TryGetProperty("app", out var aEl) ? aEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(rawKey) || string.IsNullOrWhiteSpace(app)) continue;
                if (!basicFromName.TryGetValue(rawKey, out var basic)) continue;

                // Starts at zero so an entry with no "mods" array binds the bare key.
                byte mods = 0;
                if (h.TryGetProperty("mods", out var mEl) && mEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var m in mEl.EnumerateArray())
                    {
                        // Null elements become "" and, like unknown names, add no bit. A
                        // non-string element throws into the catch.
                        switch ((m.GetString() ?? "").ToLowerInvariant())
                        {
                            case "ctrl": case "control": mods |= 0x01; break;
                            case "shift": mods |= 0x02; break;
                            case "alt": case "opt": case "option": mods |= 0x04; break;
                            case "meta": case "command": case "win": case "cmd": case "gui": mods |= 0x08; break;
                        }
                    }
                }
                // Modifier bits go into the high byte. Example: key "F13" (0x68) with
                // ["ctrl","shift"] gives (0x03 << 8) | 0x68 = 0x0368. The result never exceeds
                // 0x0FFF, the range where DecodeBase consults focusMap.
                int code = (mods << 8) | basic;
                // The display name is the file name without extension, e.g. "notepad.exe" becomes
                // "notepad"; the full "app" string is kept as the second value.
                var name = Path.GetFileNameWithoutExtension(app);
                // Duplicate codes are overwritten, so the later hotkey entry wins.
                map[(ushort)code] = new FocusAppBinding(name, app);
            }
        }
        catch
        {
            // Missing or malformed file: unnamed modifier keys stay unnamed.
        }
        return map;
    }

    // ─────────────────────────────────────────────────────────────────────
    // code ↔ expression

    /// <summary>
    /// Parse a loose expression — verbose specials (TD(n), MO(n), C_S(KC_P)),
    /// real QMK names (LCTL(KC_P), LSFT(KC_Z)), or friendly tokens (ctrl+p).
    /// </summary>
    public static ushort? ParseExpression(string rawStr, bool isVialLegacyMouse)
    {
        // rawStr must not be null. Surrounding whitespace is ignored, including inside parentheses
        // on recursion.
        var expr = rawStr.Trim();
        // Empty or all-whitespace input returns null rather than a code.
        if (string.IsNullOrEmpty(expr)) return null;

        // Hex form, e.g. "0x0113" gives 0x0113. A bare "0x" or a value above 0xFFFF fails TryParse
        // and falls through to the later checks.
        if (expr.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            ushort.TryParse(expr.AsSpan(2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out var hex))
            return hex;
        // Plain decimal, e.g. "275" gives 0x0113. Overflowing input such as "70000" falls through
        // instead of wrapping.
        if (expr.All(char.IsDigit) && ushort.TryParse(expr,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var dec))
            return dec;

        // Uppercased once, so every later comparison and the recursive inner parse see uppercase
        // text.
        var upper = expr.ToUpperInvariant();
        switch (upper)
        {
            case "KC_NO" or "NO": return 0x0000;
            case "KC_TRNS" or "KC_TRANSPARENT" or "TRNS": return 0x0001;
            case "KC_MUTE" or "KC_AUDIO_MUTE": return 0x00A8;
            case "KC_VOLU" or "KC_AUDIO_VOL_UP": return 0x00A9;
            case "KC_VOLD" or "KC_AUDIO_VOL_DOWN": return 0x00AA;
            case "KC_MNXT" or "KC_MEDIA_NEXT_TRACK": return 0x00AB;
            case "KC_MPRV" or "KC_MEDIA_PREV_TRACK": return 0x00AC;
            case "KC_MPLY" or "KC_MEDIA_PLAY_PAUSE": return 0x00AE;
            // The wheel codes depend on the flag in the same way as FormatExpression, DecodeBase
            // and MediaAndSystemPresets, so a parsed wheel key formats and decodes back correctly.
            case "KC_WH_U" or "MS_WHLU" or "KC_MS_WH_UP": return (ushort)(isVialLegacyMouse ? 0x00F9 : 0x00D9);
            case "KC_WH_D" or "MS_WHLD" or "KC_MS_WH_DOWN": return (ushort)(isVialLegacyMouse ? 0x00FA : 0x00DA);
        }

        // Bare key tokens such as "P", "KC_P" or "ENTER" map to the basic usage with no modifier
        // bits.
        if (QmkTokenToBasic.TryGetValue(upper, out var basic)) return basic;

        // Function-call form; lp > 0 requires a name before the parenthesis.
        var lp = upper.IndexOf('(');
        if (lp > 0 && upper.EndsWith(')'))
        {
            var head = upper[..lp].Trim();
            // For "LCTL(KC_P)", head is "LCTL" and inner is "KC_P".
            var inner = upper[(lp + 1)..^1].Trim();
            // Tap dance keeps the low 8 bits: TD(3) gives 0x5603, and TD(300) gives 0x562C because
            // 300 & 0xFF = 44. The layer forms keep 5 bits, so MO(33) becomes 0x5221, layer 1.
            if (head == "TD" && ushort.TryParse(inner, out var td))
                return (ushort)(0x5600 | (td & 0xFF));
            if (head == "MO" && ushort.TryParse(inner, out var mo))
                return (ushort)(0x5220 | (mo & 0x1F));
            if (head == "TG" && ushort.TryParse(inner, out var tg))
                return (ushort)(0x5240 | (tg & 0x1F));
            if (head == "TO" && ushort.TryParse(inner, out var to))
                return (ushort)(0x5200 | (to & 0x1F));

            // Recursion allows nesting. LCTL(LSFT(KC_P)) parses the inner part to 0x0213, then ORs
            // in 0x0100 to give 0x0313, the same as C_S(KC_P).
            var innerCode = ParseExpression(inner, isVialLegacyMouse);
            if (innerCode.HasValue)
            {
                // Each head yields modifier bits in the 0x0F00 nibble: 0x0100 Ctrl, 0x0200 Shift,
                // 0x0400 Alt, 0x0800 GUI. The combined names are the sums, e.g. MEH = 0x0700.
                ushort? mods = head switch
                {
                    "LCTL" or "C" => 0x0100,
                    "LSFT" or "S" => 0x0200,
                    "LALT" or "LOPT" or "A" => 0x0400,
                    "LGUI" or "LCMD" or "LWIN" or "G" => 0x0800,
                    "C_S" or "LCS" => 0x0300,
                    "LCA" => 0x0500,
                    "LSA" => 0x0600,
                    "MEH" => 0x0700,
                    "LCG" => 0x0900,
                    "SGUI" or "SCMD" or "SWIN" or "LSG" => 0x0A00,
                    "LCSG" => 0x0B00,
                    "LAG" => 0x0C00,
                    "LCAG" => 0x0D00,
                    "LSAG" or "SAG" => 0x0E00,
                    "HYPR" => 0x0F00,
                    _ => null,
                };
                // The inner code is cut to 12 bits before the modifier bits are ORed on, so the
                // result stays in the range FormatExpression and DecodeBase treat as
                // modifier-plus-key.
                if (mods.HasValue)
                    return (ushort)(mods.Value | (innerCode.Value & 0x0FFF));
            }
        }

        // An unknown head, an unparseable inner part or an unrecognized token all give null.
        return null;
    }

    /// <summary>
    /// Verbose round-trippable expression for a code (picker hover, editing).
    /// </summary>
    public static string FormatExpression(ushort code, bool isVialLegacyMouse)
    {
        // Fixed names come first and use tokens ParseExpression accepts, so the output parses back
        // to the same code.
        switch (code)
        {
            case 0x0000: return "KC_NO";
            case 0x0001: return "KC_TRNS";
            case 0x00A8: return "KC_MUTE";
            case 0x00A9: return "KC_VOLU";
            case 0x00AA: return "KC_VOLD";
            case 0x00AB: return "KC_MNXT";
            case 0x00AC: return "KC_MPRV";
            case 0x00AE: return "KC_MPLY";
            default:
                // A wheel code from the other layout is not named here. It reaches the 12-bit
                // branch, finds no label and prints as hex, e.g. "0x00F9".
                if ((!isVialLegacyMouse && code == 0x00D9) || (isVialLegacyMouse && code == 0x00F9)) return "KC_WH_U";
                if ((!isVialLegacyMouse && code == 0x00DA) || (isVialLegacyMouse && code == 0x00FA)) return "KC_WH_D";
                break;
        }

        // The numbers print in decimal, which ParseExpression reads back through its TD/MO/TG/TO
        // heads.
        if ((code & 0xFF00) == 0x5600) return $"TD({code & 0xFF})";
        if ((code & 0xFFE0) == 0x5220) return $"MO({code & 0x1F})";
        if ((code & 0xFFE0) == 0x5240) return $"TG({code & 0x1F})";
        if ((code & 0xFFE0) == 0x5200) return $"TO({code & 0x1F})";

        // Codes in this range are a modifier nibble over a basic usage.
        if (code <= 0x0FFF)
        {
            var modByte = (code >> 8) & 0x0F;
            var basic = (byte)(code & 0xFF);
            // Keys whose BasicNames label is not a usable token get explicit names. Others become
            // KC_ plus the label when it is ASCII letters and digits only, e.g. "A" gives KC_A and
            // "F13" gives KC_F13; keypad labels such as "KP 1" give null.
            string? baseTok = basic switch
            {
                0x28 => "KC_ENT",
                0x29 => "KC_ESC",
                0x2A => "KC_BSPC",
                0x2B => "KC_TAB",
                0x2C => "KC_SPC",
                0x2D => "KC_MINS",
                0x2E => "KC_EQL",
                0x2F => "KC_LBRC",
                0x30 => "KC_RBRC",
                0x31 => "KC_BSLS",
                0x33 => "KC_SCLN",
                0x34 => "KC_QUOT",
                0x35 => "KC_GRV",
                0x36 => "KC_COMM",
                0x37 => "KC_DOT",
                0x38 => "KC_SLSH",
                0x49 => "KC_INS",
                0x4A => "KC_HOME",
                0x4B => "KC_PGUP",
                0x4C => "KC_DEL",
                0x4D => "KC_END",
                0x4E => "KC_PGDN",
                0x4F => "KC_RGHT",
                0x50 => "KC_LEFT",
                0x51 => "KC_DOWN",
                0x52 => "KC_UP",
                _ => BasicNames.TryGetValue(basic, out var name) && !name.Contains(' ') &&
                     name.All(char.IsAsciiLetterOrDigit)
                        ? $"KC_{name.ToUpperInvariant()}"
                        : null,
            };
            // Without a base token the code falls through to hex; e.g. Ctrl+KP / (0x0154) prints
            // as "0x0154", which ParseExpression also accepts.
            if (baseTok != null)
            {
                // Each wrapper name is one ParseExpression maps to the same nibble; e.g. 0x0313
                // prints as "C_S(KC_P)", which parses as 0x0300 | 0x13.
                return modByte switch
                {
                    0x0 => baseTok,
                    0x1 => $"LCTL({baseTok})",
                    0x2 => $"LSFT({baseTok})",
                    0x3 => $"C_S({baseTok})",
                    0x4 => $"LALT({baseTok})",
                    0x5 => $"LCA({baseTok})",
                    0x6 => $"LSA({baseTok})",
                    0x7 => $"MEH({baseTok})",
                    0x8 => $"LGUI({baseTok})",
                    0x9 => $"LCG({baseTok})",
                    0xA => $"SGUI({baseTok})",
                    0xB => $"LCSG({baseTok})",
                    0xC => $"LAG({baseTok})",
                    0xD => $"LCAG({baseTok})",
                    0xE => $"LSAG({baseTok})",
                    0xF => $"HYPR({baseTok})",
                    _ => $"0x{code:X4}",
                };
            }
        }

        // Codes above 0x0FFF that matched no layer or tap-dance form, e.g. 0x7E00, print as
        // four-digit hex.
        return $"0x{code:X4}";
    }

    // ─────────────────────────────────────────────────────────────────────
    // preset groups

    /// <summary>
    /// T3 chords: Ctrl-based on Windows, Cmd-based on the Mac.
    /// </summary>
    public static PresetKeyOption[] ProductivityPresets(bool windows = true)
    {
        // Ctrl bit on Windows, GUI bit otherwise, so Copy becomes 0x0106 on Windows and 0x0806 on
        // the Mac.
        var m = (ushort)(windows ? 0x0100 : 0x0800); // primary modifier
        var ms = (ushort)(m | 0x0200); // + shift
        var ma = (ushort)(m | 0x0400); // + alt
        // These prefixes only build the display text; the codes come from the modifier values
        // above.
        var p = windows ? "Ctrl+" : "⌘";
        var ps = windows ? "Ctrl+Shift+" : "⌘⇧";
        var pa = windows ? "Ctrl+Alt+" : "⌘⌥";
        // Each code ORs a BasicNames usage into the modifier bits. Redo differs by platform:
        // Ctrl+Y is 0x011C, and ⌘⇧Z is 0x0A1D. The last three codes ignore the flag; for example
        // 0x0950 is GUI+Ctrl (0x09) on ← (0x50).
        return new[]
        {
            new PresetKeyOption("cut", "Cut", $"{p}X", (ushort)(m | 0x1B)),
            new PresetKeyOption("copy", "Copy", $"{p}C", (ushort)(m | 0x06)),
            new PresetKeyOption("paste", "Paste", $"{p}V", (ushort)(m | 0x19)),
            new PresetKeyOption("undo", "Undo", $"{p}Z", (ushort)(m | 0x1D)),
            new PresetKeyOption("redo", "Redo", windows ? "Ctrl+Y" : "⌘⇧Z",
                windows ? (ushort)(m | 0x1C) : (ushort)(ms | 0x1D)),
            new PresetKeyOption("pal", "Command Palette", $"{p}K", (ushort)(m | 0x0E)),
            new PresetKeyOption("file", "Quick Open", $"{p}P", (ushort)(m | 0x13)),
            new PresetKeyOption("find", "Search Files", $"{ps}F", (ushort)(ms | 0x09)),
            new PresetKeyOption("side", "Sidebar", $"{p}B", (ushort)(m | 0x05)),
            new PresetKeyOption("term", "Terminal", $"{p}J", (ushort)(m | 0x0D)),
            new PresetKeyOption("diff", "Diff Panel", $"{p}D", (ushort)(m | 0x07)),
            new PresetKeyOption("prevw", "Preview", $"{ps}J", (ushort)(ms | 0x0D)),
            new PresetKeyOption("right", "Right Panel", $"{pa}B", (ushort)(ma | 0x05)),
            new PresetKeyOption("back", "Nav Back", $"{p}[", (ushort)(m | 0x2F)),
            new PresetKeyOption("fwd", "Nav Forward", $"{p}]", (ushort)(m | 0x30)),
            new PresetKeyOption("prev-tab", "Prev Tab", $"{ps}[", (ushort)(ms | 0x2F)),
            new PresetKeyOption("next-tab", "Next Tab", $"{ps}]", (ushort)(ms | 0x30)),
            new PresetKeyOption("desktop-l", "Desktop Left", "Win+Ctrl+←", 0x0950),
            new PresetKeyOption("desktop-r", "Desktop Right", "Win+Ctrl+→", 0x094F),
            new PresetKeyOption("task-view", "Task View", "Win+Tab", 0x082B),
        };
    }

    /// <summary>
    /// Media keys and system shortcuts; the mouse wheel codes depend on the
    /// firmware's legacy mouse layout.
    /// </summary>
    public static PresetKeyOption[] MediaAndSystemPresets(bool isVialLegacyMouse)
    {
        // Same flag-dependent wheel codes as ParseExpression, FormatExpression and DecodeBase.
        var mWhU = (ushort)(isVialLegacyMouse ? 0x00F9 : 0x00D9);
        var mWhD = (ushort)(isVialLegacyMouse ? 0x00FA : 0x00DA);
        // The system shortcuts use the same layout: 0x0A16 is Shift+GUI (0x0A) on S (0x16), and
        // 0x080F is GUI on L (0x0F).
        return new[]
        {
            new PresetKeyOption("m-mute", "Mute", "KC_MUTE", 0x00A8),
            new PresetKeyOption("m-volu", "Vol Up", "KC_VOLU", 0x00A9),
            new PresetKeyOption("m-vold", "Vol Down", "KC_VOLD", 0x00AA),
            new PresetKeyOption("m-play", "Play/Pause", "KC_MPLY", 0x00AE),
            new PresetKeyOption("m-prev", "Prev Track", "KC_MPRV", 0x00AC),
            new PresetKeyOption("m-next", "Next Track", "KC_MNXT", 0x00AB),
            new PresetKeyOption("m-whu", "Scroll Up", "Wheel ↑", mWhU),
            new PresetKeyOption("m-whd", "Scroll Down", "Wheel ↓", mWhD),
            new PresetKeyOption("m-snip", "Snipping Tool", "Win+Shift+S", 0x0A16),
            new PresetKeyOption("m-lock", "Lock PC", "Win+L", 0x080F),
            new PresetKeyOption("m-trns", "Transparent", "KC_TRNS", 0x0001),
            new PresetKeyOption("m-no", "None / Unbind", "KC_NO", 0x0000),
        };
    }

    /// <summary>
    /// Full decode for HUD cards and the TUI table: friendly label + chord text.
    /// </summary>
    public static KeyAction Decode(
        ushort code,
        bool isVialLegacyMouse,
        bool isWindowsLayer,
        IReadOnlyDictionary<string, string> workspaceMap,
        IReadOnlyDictionary<ushort, FocusAppBinding> focusMap,
        string? labelOverride = null)
    {
        // Decodes first, then optionally replaces only the title.
        KeyAction baseAction = DecodeBase(code, isVialLegacyMouse, isWindowsLayer, workspaceMap, focusMap);
        // An override is ignored for empty and transparent keys so they keep their "—" and "▽"
        // markers. The with-expression leaves every other field as decoded.
        if (!string.IsNullOrEmpty(labelOverride) && !baseAction.IsEmpty && !baseAction.IsTransparent)
            return baseAction with { Title = labelOverride };
        return baseAction;
    }

    private static KeyAction DecodeBase(
        ushort code,
        bool isVialLegacyMouse,
        bool isWindowsLayer,
        IReadOnlyDictionary<string, string> workspaceMap,
        IReadOnlyDictionary<ushort, FocusAppBinding> focusMap)
    {
        // KC_NO and KC_TRNS carry flags so Decode can recognize them.
        if (code == 0x0000) return new KeyAction(code, "—", "", IsEmpty: true);
        if (code == 0x0001) return new KeyAction(code, "▽", "Trans", IsTransparent: true);

        // These fixed codes are matched before any range rule. 0x7E05 becomes "HW Key 5" via its
        // low nibble.
        switch (code)
        {
            case 0x7E00: return new KeyAction(code, "BT 1", "Hold 3s");
            case 0x7E01: return new KeyAction(code, "BT 2", "Hold 3s");
            case 0x7E02: return new KeyAction(code, "BT 3", "Hold 3s");
            case 0x7E05 or 0x7E06:
                return new KeyAction(code, $"HW Key {code & 0xF}", $"0x{code:X4}");
            // Caught here; otherwise the 12-bit branch below would label them by a hex byte.
            case 0xF1 or 0xF2:
                return new KeyAction(code, "Layer HW", $"0x{code:X4}");
        }

        // Only the primary consumer codes are named. The alternates that CodesEquivalent accepts
        // reach the 12-bit branch and show as hex.
        if (code == 0x00A8) return new KeyAction(code, "Mute", "Mute");
        if (code == 0x00A9) return new KeyAction(code, "Vol Up", "Vol+");
        if (code == 0x00AA) return new KeyAction(code, "Vol Down", "Vol-");
        if (code == 0x00AB) return new KeyAction(code, "Next Track", "Next");
        if (code == 0x00AC) return new KeyAction(code, "Prev Track", "Prev");
        if (code == 0x00AE) return new KeyAction(code, "Play/Pause", "Play");

        // Which wheel codes are recognized depends on the flag, matching the parser and presets.
        if ((!isVialLegacyMouse && code == 0x00D9) || (isVialLegacyMouse && code == 0x00F9))
            return new KeyAction(code, "Scroll Up", "Wheel ↑");
        if ((!isVialLegacyMouse && code == 0x00DA) || (isVialLegacyMouse && code == 0x00FA))
            return new KeyAction(code, "Scroll Down", "Wheel ↓");

        // The tap-dance index is shown in decimal in both the title and the chord text.
        if ((code & 0xFF00) == 0x5600)
        {
            var n = code & 0xFF;
            return new KeyAction(code, $"Tap Dance {n}", $"TD({n})");
        }
        // The 0xFFE0 mask leaves the low 5 bits as the layer, so 0x5223 gives "MO(3)" with "Hold
        // L3".
        if ((code & 0xFFE0) == 0x5220) return new KeyAction(code, $"MO({code & 0x1F})", $"Hold L{code & 0x1F}");
        if ((code & 0xFFE0) == 0x5240) return new KeyAction(code, $"TG({code & 0x1F})", $"Toggle L{code & 0x1F}");
        if ((code & 0xFFE0) == 0x5200) return new KeyAction(code, $"TO({code & 0x1F})", $"Go L{code & 0x1F}");

        // Modifier nibble plus basic usage; higher codes skip to the hex fallback.
        if (code <= 0x0FFF)
        {
            var modByte = (code >> 8) & 0x0F;
            var basic = (byte)(code & 0xFF);
            // An unknown usage shows as a hex byte, e.g. 0x64 gives "0x64".
            var baseName = BasicNames.TryGetValue(basic, out var bn) ? bn : $"0x{basic:X2}";

            var hasCtrl = (modByte & 0x01) != 0;
            var hasShift = (modByte & 0x02) != 0;
            var hasAlt = (modByte & 0x04) != 0;
            var hasMeta = (modByte & 0x08) != 0;

            string mods;
            // Windows text orders Ctrl, Alt, Shift, Win joined by "+", so 0x0313 gives
            // "Ctrl+Shift+P". The Mac form uses glyphs in the same order, e.g. "⌃⇧P".
            if (isWindowsLayer)
            {
                var parts = new List<string>();
                if (hasCtrl) parts.Add("Ctrl");
                if (hasAlt) parts.Add("Alt");
                if (hasShift) parts.Add("Shift");
                if (hasMeta) parts.Add("Win");
                parts.Add(baseName);
                mods = string.Join("+", parts);
            }
            else
            {
                mods = (hasCtrl ? "⌃" : "") + (hasAlt ? "⌥" : "") +
                       (hasShift ? "⇧" : "") + (hasMeta ? "⌘" : "") + baseName;
            }

            // Focus bindings are checked before every title rule below, so a hotkey from
            // focus-apps.json relabels even Ctrl+= or Win+Tab.
            if (focusMap.TryGetValue(code, out var focusApp))
                return new KeyAction(code, focusApp.Name, mods);

            // modByte is compared exactly, so Ctrl+Shift+- does not become "Zoom Out".
            if (modByte == 0x01 && basic == 0x2D) return new KeyAction(code, "Zoom Out", mods);
            if (modByte == 0x01 && basic == 0x2E) return new KeyAction(code, "Zoom In", mods);
            if (modByte == 0x09 && basic == 0x50) return new KeyAction(code, "Desk Left", mods);
            if (modByte == 0x09 && basic == 0x4F) return new KeyAction(code, "Desk Right", mods);
            if (modByte == 0x08 && basic == 0x2B) return new KeyAction(code, "Task View", mods);
            if (modByte == 0x0A && basic == 0x16) return new KeyAction(code, "Snip Tool", mods);

            // A T3 binding's "mod" means Ctrl on a Windows layer and GUI otherwise. The other of
            // the two has no token in the binding string, so any code holding it skips the
            // workspace lookup.
            var friendlyMod = isWindowsLayer ? hasCtrl : hasMeta;
            var friendlyAlt = isWindowsLayer ? hasMeta : hasCtrl;
            if (!friendlyAlt)
            {
                // Tokens are always joined in the order mod, alt, shift, key. A keybindings entry
                // written in another order, e.g. "shift+mod+j", never matches.
                var keys = new List<string>();
                if (friendlyMod) keys.Add("mod");
                if (hasAlt) keys.Add("alt");
                if (hasShift) keys.Add("shift");
                // All other keys use the lowercased label, e.g. "Bksp" gives "bksp"; arrow glyphs
                // stay as they are.
                keys.Add(basic switch
                {
                    0x28 => "enter",
                    0x2F => "[",
                    0x30 => "]",
                    0x3F => "f6",
                    _ => baseName.ToLowerInvariant(),
                });
                var bindingKey = string.Join("+", keys);
                // Example: Ctrl+J (0x010D) on a Windows layer builds "mod+j", which gets the title
                // "Terminal" if the keybindings file binds it to terminal.toggle.
                if (workspaceMap.TryGetValue(bindingKey, out var workspaceName))
                    return new KeyAction(code, workspaceName, mods);
            }

            // Fallback: the key label is the title and the modifier text the chord.
            return new KeyAction(code, baseName, mods);
        }

        // Codes above 0x0FFF that matched nothing earlier get a hex title and empty chord text.
        return new KeyAction(code, $"0x{code:X4}", "");
    }

    /// <summary>
    /// Vial sometimes reads back a Consumer shortcut under its alternate code
    /// (0x7F/0x80/0x81 ≡ 0xA8/0xA9/0xAA) — treat those as equivalent.
    /// </summary>
    public static bool CodesEquivalent(ushort a, ushort b)
    {
        // Maps each alternate code to its primary. The wheel codes are normalized without regard
        // to the legacy flag.
        static ushort Norm(ushort c) => c switch
        {
            0x7F => 0xA8,
            0x80 => 0xA9,
            0x81 => 0xAA,
            0xF9 => 0xD9,
            0xFA => 0xDA,
            _ => c,
        };
        // Identical codes match at once. Otherwise, e.g. 0x7F and 0xA8 both normalize to 0xA8 and
        // match, while unrelated codes pass through unchanged and compare unequal.
        if (a == b) return true;
        return Norm(a) == Norm(b);
    }

    /// <summary>
    /// Runs from QmkTokenToBasic's initializer. Static initializers run in textual order, so
    /// BasicNames, declared above, is already filled; moving that field above BasicNames would make
    /// the loop below read null.
    /// </summary>
    private static Dictionary<string, byte> BuildTokenMap()
    {
        // Case-insensitive, though ParseExpression already passes uppercase text.
        var map = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        foreach (var (basic, name) in BasicNames)
        {
            // Each label is added bare and with KC_, e.g. "F13" and "KC_F13". Labels with spaces
            // or symbols add entries such as "KP 1" as well.
            var t = name.ToUpperInvariant();
            map[t] = basic;
            map["KC_" + t] = basic;
        }

        // QMK long and short names plus friendly words. They are assigned after the loop, so they
        // override any label-derived token with the same text.
        var aliases = new (string Token, byte Basic)[]
        {
            ("KC_ENTER", 0x28), ("KC_ENT", 0x28), ("ENTER", 0x28), ("RETURN", 0x28),
            ("KC_ESCAPE", 0x29), ("KC_ESC", 0x29),
            ("KC_BSPACE", 0x2A), ("KC_BSPC", 0x2A), ("KC_BACKSPACE", 0x2A), ("BACKSPACE", 0x2A),
            ("KC_TAB", 0x2B), ("KC_SPACE", 0x2C), ("KC_SPC", 0x2C),
            ("KC_MINUS", 0x2D), ("KC_MINS", 0x2D), ("KC_EQUAL", 0x2E), ("KC_EQL", 0x2E),
            ("KC_LBRACKET", 0x2F), ("KC_LBRC", 0x2F), ("KC_LEFT_BRACKET", 0x2F), ("[", 0x2F),
            ("KC_RBRACKET", 0x30), ("KC_RBRC", 0x30), ("KC_RIGHT_BRACKET", 0x30), ("]", 0x30),
            ("KC_BSLASH", 0x31), ("KC_BSLS", 0x31), ("KC_BACKSLASH", 0x31),
            ("KC_SCOLON", 0x33), ("KC_SCLN", 0x33), ("KC_SEMICOLON", 0x33),
            ("KC_QUOTE", 0x34), ("KC_QUOT", 0x34),
            ("KC_GRAVE", 0x35), ("KC_GRV", 0x35), ("`", 0x35),
            ("KC_COMMA", 0x36), ("KC_COMM", 0x36), ("KC_DOT", 0x37),
            ("KC_SLASH", 0x38), ("KC_SLSH", 0x38),
            ("KC_INSERT", 0x49), ("KC_INS", 0x49),
            ("KC_HOME", 0x4A), ("KC_PGUP", 0x4B), ("KC_DELETE", 0x4C), ("KC_DEL", 0x4C),
            ("KC_END", 0x4D), ("KC_PGDOWN", 0x4E), ("KC_PGDN", 0x4E),
            ("KC_RIGHT", 0x4F), ("KC_RGHT", 0x4F), ("KC_LEFT", 0x50), ("KC_DOWN", 0x51), ("KC_UP", 0x52),
            ("KC_KP_SLASH", 0x54), ("KC_KP_ASTERISK", 0x55), ("KC_KP_MINUS", 0x56),
            ("KC_KP_PLUS", 0x57), ("KC_KP_ENTER", 0x58),
            ("KC_KP_1", 0x59), ("KC_KP_2", 0x5A), ("KC_KP_3", 0x5B), ("KC_KP_4", 0x5C),
            ("KC_KP_5", 0x5D), ("KC_KP_6", 0x5E), ("KC_KP_7", 0x5F), ("KC_KP_8", 0x60),
            ("KC_KP_9", 0x61), ("KC_KP_0", 0x62), ("KC_KP_DOT", 0x63),
        };
        foreach (var (token, basic) in aliases)
            map[token] = basic;
        return map;
    }
}
