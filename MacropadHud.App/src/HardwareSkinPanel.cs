using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MacropadHud.Core;

namespace MacropadHud.App;

/// <summary>
/// Draws the active pad as its skin paints it: keycaps placed by their layout position, encoders
/// with their turn and click actions, the flash highlight of the last press and the lighting glow.
/// </summary>
public static class HardwareSkinPanel
{
    /// <summary>
    /// The flash background further down uses this same RGB inline, at alpha 0x41 (about a quarter
    /// opacity).
    /// </summary>
    public static readonly Color HudGreen = Color.FromRgb(0x29, 0xCC, 0x75);
    public static readonly Color HudGreenBright = Color.FromRgb(0x6E, 0xE7, 0xA6);

    // One layout unit in DIPs; keys are drawn a little smaller so gaps show between them.
    private const double Unit = 64;
    private const double Gap = 6;

    /// <summary>
    /// Builds a new tree on every call and keeps no reference to it. Colour strings in the colorway
    /// must be ones ColorConverter can read, or Parse throws.
    /// </summary>
    public static UIElement BuildDeviceVisual(PadStore store, DeviceModel dev, Action<EditingTarget> onEdit)
    {
        var manifest = HardwareSkinRegistry.GetManifest(dev);
        var colorwayId = store.GetSelectedColorway(dev, manifest);
        // First throws if the selected id is not in the manifest, so GetSelectedColorway has to
        // return one of its ids.
        var colorway = manifest.Colorways.First(c => c.Id == colorwayId);
        var keycap = Parse(colorway.Keycap);
        var legend = Parse(colorway.Legend);
        var layer = dev.ActiveLayer;

        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };

        if (manifest.Colorways.Count > 1)
        {
            var pills = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            foreach (var c in manifest.Colorways)
            {
                var id = c.Id;
                var pill = HudFlyoutWindow.MakePillButton(c.Name, c.Id == colorwayId);
                // The click only hands the chosen id to the store; nothing in this method redraws
                // the pad.
                pill.Click += (_, _) => store.SetSelectedColorway(dev.Id, id);
                pills.Children.Add(pill);
            }
            stack.Children.Add(pills);
        }

        var canvas = new Canvas();
        // Decal keys are neither drawn nor counted in the canvas size or the knob margin.
        var activeKeys = dev.Keys.Where(k => !k.Decal).ToList();
        foreach (var k in activeKeys)
        {
            var action = store.DecodeKey(dev, layer, k.Row, k.Col);
            // The "k-row-col" form has to match whatever sets FlashTarget; row 1, column 2 gives
            // "k-1-2".
            var cap = Cap(action.Title, action.Shortcut, keycap, legend, dev.FlashTarget == $"k-{k.Row}-{k.Col}",
                k.W * Unit - Gap, k.H * Unit - Gap);
            if (store.EditMode)
            {
                int row = k.Row, col = k.Col;
                OnClick(cap, () => onEdit(new EditingTarget(EditingTargetKind.Key, dev.Id, layer, row, col)));
            }
            // Layout positions are in units, so X 1.5 places the cap at 96 DIPs.
            Canvas.SetLeft(cap, k.X * Unit);
            Canvas.SetTop(cap, k.Y * Unit);
            canvas.Children.Add(cap);
        }
        // A Canvas does not size itself to its children, so its size is set to the farthest key
        // edge; a key at X 2, W 1 gives 192. DefaultIfEmpty stops Max from throwing when every key
        // is a decal.
        canvas.Width = activeKeys.Select(k => (k.X + k.W) * Unit).DefaultIfEmpty(0).Max();
        canvas.Height = activeKeys.Select(k => (k.Y + k.H) * Unit).DefaultIfEmpty(0).Max();

        var body = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        body.Children.Add(canvas);

        // The space above the knobs is only needed when keys are drawn above them.
        var knobs = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, activeKeys.Count > 0 ? 8 : 0, 0, 0) };
        for (var i = 0; i < dev.Encoders.Count; i++)
        {
            var enc = dev.Encoders[i];
            var index = i;
            var card = new StackPanel { Margin = new Thickness(4) };
            card.Children.Add(new TextBlock
            {
                Text = enc.Name,
                Foreground = new SolidColorBrush(Color.FromArgb(0xB4, legend.R, legend.G, legend.B)),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4),
            });
            // Counter-clockwise comes first, then clockwise, which is the order the backup writes
            // them.
            foreach (var cw in new[] { false, true })
            {
                var action = store.DecodeEncoder(dev, layer, index, cw);
                var turn = Cap((cw ? "↻ " : "↺ ") + action.Title, action.Shortcut, keycap, legend,
                    dev.FlashTarget == $"e-{index}-{(cw ? "cw" : "ccw")}", 2 * Unit - Gap, 0.8 * Unit);
                if (store.EditMode)
                    OnClick(turn, () => onEdit(new EditingTarget(EditingTargetKind.Encoder, dev.Id, layer, index, 0, cw)));
                card.Children.Add(turn);
            }
            // The knob press is a matrix key, so it is decoded and edited as the key at (ClickRow,
            // ClickCol). It only appears when both are set.
            if (enc.ClickRow is int cr && enc.ClickCol is int cc)
            {
                var action = store.DecodeKey(dev, layer, cr, cc);
                var click = Cap("● " + action.Title, action.Shortcut, keycap, legend,
                    dev.FlashTarget == $"e-{index}-click", 2 * Unit - Gap, 0.8 * Unit);
                if (store.EditMode)
                    OnClick(click, () => onEdit(new EditingTarget(EditingTargetKind.Key, dev.Id, layer, cr, cc)));
                card.Children.Add(click);
            }
            knobs.Children.Add(card);
        }
        body.Children.Add(knobs);

        var shell = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14),
            Background = new SolidColorBrush(Parse(colorway.Case)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Child = body,
        };

        // Lighting shows as a glow around the case in the pad's current colour.
        if (dev.Rgb.Kind != RgbProtocolKind.None && dev.Rgb.IsOn)
        {
            var (r, g, b) = dev.Rgb.ToPreviewRgb();
            var glow = Color.FromRgb(r, g, b);
            shell.BorderBrush = new SolidColorBrush(Color.FromArgb(0xC0, r, g, b));
            shell.BorderThickness = new Thickness(1.6);
            // ShadowDepth 0 centres the shadow under the case, so it shows evenly on all sides.
            shell.Effect = new DropShadowEffect { Color = glow, BlurRadius = 22, ShadowDepth = 0, Opacity = 0.75 };
        }

        stack.Children.Add(shell);
        return stack;
    }

    /// <summary>
    /// One keycap-like cell. The flashing cell takes the HUD green, as the tap-dance strip does.
    /// </summary>
    private static Border Cap(string title, string shortcut, Color keycap, Color legend, bool flashing, double width, double height)
    {
        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = new SolidColorBrush(legend),
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // Without a shortcut, the title is the only line and sits centred on its own.
        if (!string.IsNullOrEmpty(shortcut))
        {
            content.Children.Add(new TextBlock
            {
                Text = shortcut,
                Foreground = new SolidColorBrush(flashing ? HudGreenBright : Color.FromArgb(0x96, legend.R, legend.G, legend.B)),
                FontSize = 9.5,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        return new Border
        {
            Width = width,
            Height = height,
            Margin = new Thickness(0, 0, 0, Gap),
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(flashing ? Color.FromArgb(0x41, 0x29, 0xCC, 0x75) : keycap),
            BorderBrush = new SolidColorBrush(flashing ? HudGreenBright : Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(flashing ? 1.6 : 1),
            Child = content,
        };
    }

    private static void OnClick(Border cell, Action action)
    {
        cell.Cursor = Cursors.Hand;
        // Fires on release. Each build makes new cells, so the handlers are not stacked on old
        // ones.
        cell.MouseLeftButtonUp += (_, _) => action();
    }

    /// <summary>
    /// Accepts forms such as "#RRGGBB", "#AARRGGBB" or a colour name; anything else throws.
    /// </summary>
    private static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);
}
