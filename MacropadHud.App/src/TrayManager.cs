/*
 * Shows a tray icon whose small round badge and tooltip both come from the store's status text.
 * Left click toggles the flyout, and the context menu offers toggle, hardware refresh, skins
 * folder and quit. Program calls UpdateBadge on every store state change. The badge bitmap is
 * redrawn each time, and the previous icon is disposed after the new one is in place.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MacropadHud.Core;

using Icon = System.Drawing.Icon;

namespace MacropadHud.App;

public sealed class TrayManager : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly PadStore _store;
    private readonly Action _onToggleFlyout;
    private readonly Action _onQuit;
    /// <summary>
    /// The icon currently on the tray. It is owned here and disposed when it is replaced or when
    /// the tray manager is disposed.
    /// </summary>
    private Icon? _currentIcon;

    [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    public TrayManager(PadStore store, Action onToggleFlyout, Action onQuit)
    {
        _store = store;
        _onToggleFlyout = onToggleFlyout;
        _onQuit = onQuit;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Show / Hide Macropad HUD  (Hyper+/)", null, (_, _) => _onToggleFlyout());
        menu.Items.Add("Refresh Hardware", null, (_, _) => _store.RefreshAll());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open Custom Skins Folder", null, (_, _) => OpenSkinsFolder());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit Macropad HUD", null, (_, _) => _onQuit());

        _notifyIcon = new NotifyIcon
        {
            Visible = true,
            ContextMenuStrip = menu,
            Text = "Macropad HUD",
        };
        _notifyIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) _onToggleFlyout();
        };
        // Sets an icon and tooltip before the first state change arrives.
        UpdateBadge();
    }

    public void UpdateBadge()
    {
        var badge = _store.StatusBadgeText();
        var tooltip = $"Macropad HUD — {badge}";
        // The tooltip is cut to its first 63 characters when it is longer.
        _notifyIcon.Text = tooltip.Length > 63 ? tooltip[..63] : tooltip;
        var icon = RenderTrayIcon(badge, _store.Devices.Count > 0);
        // The new icon is assigned before the old one is disposed, so the tray never holds a
        // disposed icon.
        _notifyIcon.Icon = icon;
        _currentIcon?.Dispose();
        _currentIcon = icon;
    }

    private static Icon RenderTrayIcon(string badge, bool connected)
    {
        using var bmp = new Bitmap(32, 32);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        // The ring is green while at least one device is known and grey otherwise.
        var ring = connected ? Color.FromArgb(255, 41, 204, 117) : Color.FromArgb(255, 130, 140, 155);
        using var bgBrush = new SolidBrush(Color.FromArgb(240, 18, 22, 28));
        using var pen = new Pen(ring, 2.5f);
        g.FillEllipse(bgBrush, 2, 2, 28, 28);
        g.DrawEllipse(pen, 2.5f, 2.5f, 27f, 27f);

        // Badges over three characters show only their first two, so "12345" draws "12" at 10.5
        // px. A three-character badge such as "abc" is drawn whole in the smaller 8.5 px font.
        var text = badge.Length > 3 ? badge[..2] : badge;
        using var font = new Font("Segoe UI", text.Length <= 2 ? 10.5f : 8.5f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var textBrush = new SolidBrush(Color.White);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(text, font, textBrush, new RectangleF(0, 0, 32, 32), format);

        // Icon.FromHandle does not take ownership of the handle, so the clone is returned and the
        // handle from GetHicon is released with DestroyIcon.
        var hIcon = bmp.GetHicon();
        using var icon = Icon.FromHandle(hIcon);
        var cloned = (Icon)icon.Clone();
        DestroyIcon(hIcon);
        return cloned;
    }

    private static void OpenSkinsFolder()
    {
        try
        {
            // The folder is created first so Explorer opens an existing path. Any failure here is
            // swallowed.
            Directory.CreateDirectory(HardwareSkinRegistry.UserSkinsRoot);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", HardwareSkinRegistry.UserSkinsRoot) {
                UseShellExecute = true,
            });
        }
        catch
        {
            // Ignore
        }
    }

    public void Dispose()
    {
        // Hiding the icon before disposing it removes it from the tray straight away.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _currentIcon?.Dispose();
    }
}
