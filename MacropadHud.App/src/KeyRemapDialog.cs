/*
 * Builds a modal WPF dialog that picks a new keycode for one key, encoder direction or tap-dance
 * slot, prefilled from the code the store currently holds for that target. The user can parse a
 * typed expression, combine modifier checkboxes with a basic key, click a preset, or bind an
 * executable. Each of these paths hands its result to the store and sets DialogResult to true,
 * which closes the dialog; Cancel sets it to false. The optional label box is read only at the
 * moment one of these paths fires, not when the dialog is built.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Linq;
using MacropadHud.Core;

namespace MacropadHud.App;

public sealed class KeyRemapDialog : Window
{
    public KeyRemapDialog(PadStore store, DeviceModel dev, EditingTarget target)
    {
        Title = "Remap Control — Macropad HUD";
        Width = 460;
        Height = 570;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(18, 21, 27));
        Foreground = Brushes.White;

        // The window handle only exists once SourceInitialized fires, so the DWM attribute call is
        // deferred to this event rather than made in the constructor.
        SourceInitialized += (s, e) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            int value = 1;
            NativeMethods.DwmSetWindowAttribute(hwnd, 20, ref value, sizeof(int));
        };

        // The current code seeds the expression box, the modifier checkboxes and the key picker
        // below, so every builder starts from what is already bound.
        var curCode = store.GetCurrentCode(target);
        var decoded = store.Decode(curCode, dev, target.Layer);

        var panel = new StackPanel { Margin = new Thickness(18) };

        panel.Children.Add(new TextBlock
        {
            Text = FormatTargetTitle(target),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        });

        // The shortcut part is dropped when empty, and the raw code is shown as four uppercase hex
        // digits, for example 0x010D.
        panel.Children.Add(new TextBlock
        {
            Text = $"Current: {decoded.Title} {(string.IsNullOrEmpty(decoded.Shortcut) ? "" : "(" + decoded.Shortcut + ")")} — 0x{curCode:X4}",
            Foreground = new SolidColorBrush(HardwareSkinPanel.HudGreenBright),
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 11.5,
            Margin = new Thickness(0, 0, 0, 14)
        });

        panel.Children.Add(SectionLabel("KEYCAP LABEL (OPTIONAL)"));
        var labelBox = new TextBox
        {
            Text = "",
            ToolTip = "Optional custom title shown on the keycap (e.g. Brush, Razor, New Chat)",
            Background = new SolidColorBrush(Color.FromRgb(28, 33, 42)),
            Foreground = Brushes.White,
            CaretBrush = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 0, 0, 12)
        };
        panel.Children.Add(labelBox);

        // Reads the box each time it is called, so text typed after construction is picked up;
        // whitespace-only input counts as empty and yields the fallback, which presets use to
        // supply their own title.
        string? GetCustomLabel(string? fallback = null)
        {
            var text = labelBox.Text.Trim();
            return text.Length > 0 ? text : fallback;
        }

        panel.Children.Add(SectionLabel("QMK / VIAL EXPRESSION OR HEX"));
        var exprPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var parseBtn = MakeButton("Stage", accent: true);
        DockPanel.SetDock(parseBtn, Dock.Right);
        var exprBox = new TextBox
        {
            Text = $"0x{curCode:X4}",
            Background = new SolidColorBrush(Color.FromRgb(28, 33, 42)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 8, 0),
            FontFamily = new FontFamily("Cascadia Mono, Consolas")
        };
        parseBtn.Click += (s, e) =>
        {
            // The device's legacy-mouse flag is passed so the parser can choose its mouse keycode
            // handling; a null result means the text was rejected.
            var parsed = KeycodeCatalog.ParseExpression(exprBox.Text, dev.Proto.IsVialLegacyMouse);
            if (parsed.HasValue)
            {
                store.StageKeycode(target, parsed.Value, GetCustomLabel());
                DialogResult = true;
            }
            else
            {
                // On a failed parse the dialog stays open so the user can correct the text.
                MessageBox.Show(this, "Could not parse QMK expression (e.g. LCTL(KC_J), TD(0), KC_MUTE, 0x010D).", "Invalid Keycode");
            }
        };
        // DockPanel fills the remaining space with its last child, so the right-docked button is
        // added first and the text box takes the rest of the row.
        exprPanel.Children.Add(parseBtn);
        exprPanel.Children.Add(exprBox);
        panel.Children.Add(exprPanel);

        panel.Children.Add(SectionLabel("CUSTOM SHORTCUT BUILDER"));
        var modPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        // Each checkbox starts from one modifier bit of the current code; for example 0x0304
        // checks Ctrl and Shift and leaves Alt and Win clear.
        var cbCtrl = MakeCheck("Ctrl", (curCode & 0x0100) != 0);
        var cbShift = MakeCheck("Shift", (curCode & 0x0200) != 0);
        var cbAlt = MakeCheck("Alt", (curCode & 0x0400) != 0);
        var cbWin = MakeCheck("Win", (curCode & 0x0800) != 0);
        modPanel.Children.Add(cbCtrl);
        modPanel.Children.Add(cbShift);
        modPanel.Children.Add(cbAlt);
        modPanel.Children.Add(cbWin);
        panel.Children.Add(modPanel);

        var keyPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var applyBuilder = MakeButton("Set Shortcut", accent: true);
        DockPanel.SetDock(applyBuilder, Dock.Right);
        // The items are built in the same order as PickerBasicKeys, so SelectedIndex can later
        // index that array directly to recover the key byte.
        var keyCombo = new ComboBox
        {
            Margin = new Thickness(0, 0, 8, 0),
            DisplayMemberPath = "Name",
            ItemsSource = KeycodeCatalog.PickerBasicKeys.Select(k => new { Code = k.Basic, Name = k.Label }).ToList()
        };

        // Only the low byte of the current code is matched; if no picker key has that byte, the
        // first entry is selected instead.
        var matchIdx = Array.FindIndex(KeycodeCatalog.PickerBasicKeys, k => k.Basic == (byte)(curCode & 0x00FF));
        keyCombo.SelectedIndex = matchIdx >= 0 ? matchIdx : 0;
        applyBuilder.Click += (s, e) =>
        {
            // Guards against a combo with nothing selected, where indexing PickerBasicKeys with -1
            // would throw.
            if (keyCombo.SelectedIndex < 0) return;
            byte keyByte = KeycodeCatalog.PickerBasicKeys[keyCombo.SelectedIndex].Basic;
            // Example: Ctrl and Alt checked with key byte 0x0D gives 0x0100 | 0x0400 | 0x0D =
            // 0x050D.
            ushort val = 0;
            if (cbCtrl.IsChecked == true) val |= 0x0100;
            if (cbShift.IsChecked == true) val |= 0x0200;
            if (cbAlt.IsChecked == true) val |= 0x0400;
            if (cbWin.IsChecked == true) val |= 0x0800;
            val |= keyByte;
            store.StageKeycode(target, val, GetCustomLabel());
            DialogResult = true;
        };
        keyPanel.Children.Add(applyBuilder);
        keyPanel.Children.Add(keyCombo);
        panel.Children.Add(keyPanel);

        panel.Children.Add(SectionLabel("WINDOWS & MEDIA PRESETS"));

        var presetsScroll = new ScrollViewer
        {
            Height = 195,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var presetsWrap = new WrapPanel();

        // Productivity presets are always requested with true, while media and system presets
        // receive the device's legacy-mouse flag.
        var allPresets = KeycodeCatalog.ProductivityPresets(true)
            .Concat(KeycodeCatalog.MediaAndSystemPresets(dev.Proto.IsVialLegacyMouse));
            
        foreach (var preset in allPresets)
        {
            var btn = new Button
            {
                Content = $"{preset.Title} ({preset.Subtitle})",
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(9, 5, 9, 5),
                Background = new SolidColorBrush(Color.FromRgb(28, 33, 42)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(45, 255, 255, 255)),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The foreach variable is scoped per iteration, so each button's handler stages its
            // own preset; the preset title becomes the label when the label box is empty.
            btn.Click += (s, e) =>
            {
                store.StageKeycode(target, preset.Code, GetCustomLabel(preset.Title));
                DialogResult = true;
            };
            presetsWrap.Children.Add(btn);
        }

        presetsScroll.Content = presetsWrap;
        panel.Children.Add(presetsScroll);

        var actionsPanel = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var appBtn = MakeButton("Bind Windows App (.exe)…", accent: false);
        // Cancelling the file picker leaves this dialog open with nothing staged.
        appBtn.Click += (s, e) =>
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select Application to Focus",
                Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog(this) == true)
            {
                // Unlike the other paths, this binds the chosen executable path against the
                // current code value rather than staging a new keycode for the target.
                store.BindFocusApp(curCode, dlg.FileName);
                DialogResult = true;
            }
        };
        var cancelBtn = MakeButton("Cancel", accent: false);
        cancelBtn.Click += (s, e) => DialogResult = false;
        DockPanel.SetDock(cancelBtn, Dock.Right);
        // Cancel is docked right and added first, so the app button fills the rest of the row.
        actionsPanel.Children.Add(cancelBtn);
        actionsPanel.Children.Add(appBtn);
        panel.Children.Add(actionsPanel);

        Content = panel;
    }

    /// <summary>
    /// For tap dance, slots 0, 1 and 2 get named labels and any other slot value falls through to
    /// "Tap+Hold"; an unlisted kind yields the generic "Remap".
    /// </summary>
    private static string FormatTargetTitle(EditingTarget t) => t.Kind switch
    {
        EditingTargetKind.Key => $"Layer {t.Layer} — Key (Row {t.RowOrIndex}, Col {t.ColOrSlot})",
        EditingTargetKind.Encoder => $"Layer {t.Layer} — Encoder {t.RowOrIndex} ({(t.IsCw ? "Clockwise ↻" : "Counter-Clockwise ↺")})",
        EditingTargetKind.TapDance => $"Tap Dance TD({t.RowOrIndex}) — Slot {(t.ColOrSlot switch { 0 => "1× Tap", 1 => "Hold", 2 => "2× Tap", _ => "Tap+Hold" })}",
        _ => "Remap"
    };

    private static TextBlock SectionLabel(string text) => new TextBlock
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.FromRgb(140, 152, 170)),
        FontSize = 10.5,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 6)
    };

    private static CheckBox MakeCheck(string label, bool isChecked) => new CheckBox
    {
        Content = label,
        IsChecked = isChecked,
        Foreground = Brushes.White,
        Margin = new Thickness(0, 0, 14, 0)
    };

    /// <summary>
    /// Accent buttons take the HUD green fill with a dark, bold caption; the others get a dark grey
    /// fill with white text.
    /// </summary>
    private static Button MakeButton(string text, bool accent)
    {
        return new Button
        {
            Content = text,
            Padding = new Thickness(12, 6, 12, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = new SolidColorBrush(accent ? HardwareSkinPanel.HudGreen : Color.FromRgb(34, 40, 50)),
            Foreground = accent ? new SolidColorBrush(Color.FromRgb(8, 18, 12)) : Brushes.White,
            FontWeight = accent ? FontWeights.Bold : FontWeights.Medium,
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
            BorderThickness = new Thickness(1)
        };
    }
}
