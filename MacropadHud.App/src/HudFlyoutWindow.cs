/*
 * Builds and hosts a borderless, always-on-top flyout that shows the active macropad's layers, key
 * visual, tap dances, RGB controls and backup actions, all drawn from a shared PadStore. The
 * window never edits its controls in place: every StateChanged event from the store, and every
 * time the flyout is shown, runs RebuildUI, which clears the root DockPanel and recreates every
 * element from the current store state. Buttons write back only through store methods or through
 * the remap, presets, backup and restore dialogs, so the next rebuild shows the result. A license
 * check comes first on every rebuild and replaces the whole UI with an import screen when it
 * fails. Whether the window is pinned decides if it can be dragged, if it hides on losing focus
 * and if it snaps back above the tray.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;
using MacropadHud.Core;
using Path = System.IO.Path;

namespace MacropadHud.App;

/// <summary>
/// Borderless tray flyout whose content is thrown away and rebuilt on each store change; the store,
/// not the controls, holds all state.
/// </summary>
public sealed class HudFlyoutWindow : Window
{
    /// <summary>
    /// Source of all displayed state and target of every user action; the window listens to its
    /// StateChanged event for its whole lifetime.
    /// </summary>
    private readonly PadStore _store;
    /// <summary>
    /// Callback run by the license screen's Quit button; the window does not shut the app down
    /// itself.
    /// </summary>
    private readonly Action _onQuit;

    /// <summary>
    /// Rounded outer frame that stays fixed while its child layout is rebuilt; it is also where
    /// mouse presses start a drag.
    /// </summary>
    private readonly Border _shell;
    /// <summary>
    /// Root container emptied and refilled by RebuildUI; with LastChildFill set, the last child
    /// added takes up the remaining space, so RebuildUI adds docked bars before the main content.
    /// </summary>
    private readonly DockPanel _rootLayout;

    /// <summary>
    /// Sets up a transparent, chromeless, topmost window kept off the taskbar, wires the drag,
    /// focus and store handlers, and then builds the first UI at once.
    /// </summary>
    public HudFlyoutWindow(PadStore store, Action onQuit)
    {
        _store = store;
        _onQuit = onQuit;
        Title = "Macropad HUD";
        WindowStyle = WindowStyle.None;
        // Transparency needs WindowStyle.None, which is set first; together they let the rounded
        // Border show as the window's visible shape.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Width = 470;
        Height = 645;

        _rootLayout = new DockPanel { LastChildFill = true };

        _shell = new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(Color.FromArgb(0xF4, 0x0F, 0x12, 0x18)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1.2),
            Padding = new Thickness(16),
            Child = _rootLayout
        };
        Content = _shell;

        // The native handle exists only once SourceInitialized fires, so the two DWM attribute
        // calls are deferred to this point.
        SourceInitialized += (_, _) =>
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int dark = 1;
            // Both attributes are passed as a 4-byte int by reference, as the native call expects;
            // the return value is not checked.
            NativeMethods.DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
            int backdrop = 2;
            NativeMethods.DwmSetWindowAttribute(handle, 38, ref backdrop, sizeof(int));
        };

        _shell.MouseLeftButtonDown += (_, e) =>
        {
            // Drag only when pinned and on a single click, so a double click does not start a
            // move; any exception from DragMove is swallowed so a click that cannot start a drag
            // does not escape the handler.
            if (_store.IsPinnedFloating && e.ClickCount == 1)
            {
                try { DragMove(); } catch { }
            }
        };

        // In unpinned mode the window acts like a tray popup and hides as soon as another window
        // takes focus; pinned windows stay open.
        Deactivated += (_, _) =>
        {
            if (!_store.IsPinnedFloating && IsVisible)
            {
                Hide();
            }
        };

        // From here on, every store notification rebuilds the whole layout.
        _store.StateChanged += RebuildUI;

        RebuildUI();
    }

    /// <summary>
    /// Tray toggle: hides when visible, otherwise refreshes the content, places the window and
    /// brings it to the front.
    /// </summary>
    public void ToggleFlyout()
    {
        if (IsVisible)
        {
            Hide();
        }
        else
        {
            // Rebuild runs before positioning because RebuildUI may change Width and Height, and
            // PositionAboveTray needs the final size.
            RebuildUI();
            PositionAboveTray();
            Show();
            Activate();
        }
    }

    /// <summary>
    /// Places the window in the bottom-right corner of the work area, with 16 px gaps from the
    /// right and bottom edges and at least 12 px from the left and top.
    /// </summary>
    private void PositionAboveTray()
    {
        // A pinned window that already has positive coordinates keeps the place the user dragged
        // it to.
        if (_store.IsPinnedFloating && Left > 0 && Top > 0) return;

        var workArea = SystemParameters.WorkArea;
        // Example: a work area from 0 to 1920 wide and a 470 px window give Left = max(12, 1920 -
        // 470 - 16) = 1434; a window wider than the work area stays at Left + 12 instead of going
        // off screen.
        Left = Math.Max(workArea.Left + 12, workArea.Right - Width - 16);
        Top = Math.Max(workArea.Top + 12, workArea.Bottom - Height - 16);
    }

    private void RebuildUI()
    {
        // Resize the flyout to the store's preferred size whenever the layout changes.
        var pref = _store.PreferredWindowSize();
        // A tolerance of 1 px keeps fractional size differences from resizing the window on every
        // rebuild; for example, 470 against a preferred 470.4 leaves the size unchanged.
        if (Math.Abs(Width - pref.Width) > 1 || Math.Abs(Height - pref.Height) > 1)
        {
            Width = pref.Width;
            Height = pref.Height;
            // Re-anchors to the tray only when a size change would otherwise push a visible,
            // unpinned flyout off its corner.
            if (IsVisible && !_store.IsPinnedFloating) PositionAboveTray();
        }

        // Old elements and their event handlers are dropped here; nothing from the previous build
        // is reused.
        _rootLayout.Children.Clear();

        // The license check happens on every rebuild and returns early, so no device UI or device
        // action is reachable until it passes.
        if (!LicenseManager.Shared.IsAuthorized)
        {
            _rootLayout.Children.Add(BuildLicenseGate());
            return;
        }

        // --- Top Bar ---
        var topBar = BuildTopBar();
        // Top-docked children stack from the top in the order they are added: top bar, then
        // switcher, then toast.
        DockPanel.SetDock(topBar, Dock.Top);
        _rootLayout.Children.Add(topBar);

        // --- Device Switcher ---
        if (_store.Devices.Count > 1)
        {
            // The switcher appears only when there are at least two devices; with one device it
            // would add nothing useful.
            var switcherBar = BuildDeviceSwitcher();
            DockPanel.SetDock(switcherBar, Dock.Top);
            _rootLayout.Children.Add(switcherBar);
        }

        // --- Toast ---
        if (!string.IsNullOrEmpty(_store.ToastMessage))
        {
            // Error toasts use a red fill and border, other toasts use the HUD green; the toast
            // lasts only as long as the store keeps ToastMessage set.
            var toast = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 8),
                Background = new SolidColorBrush(_store.ToastIsError ? Color.FromArgb(0x41, 0xEF, 0x44, 0x44) : Color.FromArgb(0x2D, 0x29, 0xCC, 0x75)),
                BorderBrush = new SolidColorBrush(_store.ToastIsError ? Color.FromRgb(0xEF, 0x44, 0x44) : HardwareSkinPanel.HudGreen),
                BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = _store.ToastMessage, Foreground = Brushes.White, FontSize = 11.5, FontWeight = FontWeights.Medium }
            };
            DockPanel.SetDock(toast, Dock.Top);
            _rootLayout.Children.Add(toast);
        }

        var dev = _store.ActiveDevice;
        // With no active device, the empty-state panel becomes the fill child and neither a footer
        // nor a viewport is built.
        if (dev == null)
        {
            _rootLayout.Children.Add(BuildEmptyState());
            return;
        }

        // --- Footer ---
        var footerBar = BuildDeviceFooter(dev);
        // The footer must be docked before the scroller is added, because the last child added
        // fills the space that is left.
        DockPanel.SetDock(footerBar, Dock.Bottom);
        _rootLayout.Children.Add(footerBar);

        // --- Main Scrolling Device Viewport ---
        var mainStack = new StackPanel { Orientation = Orientation.Vertical };
        mainStack.Children.Add(BuildDeviceHeaderAndLayers(dev));
        // The key visual gets a callback, so any key it reports goes through the same protection
        // checks in OpenRemapDialog.
        mainStack.Children.Add(HardwareSkinPanel.BuildDeviceVisual(_store, dev, target => OpenRemapDialog(dev, target)));

        // BuildTapDanceStrip indexes TapDances directly, so it is called only when the list has at
        // least one entry.
        if (dev.TapDances.Count > 0)
        {
            mainStack.Children.Add(BuildTapDanceStrip(dev));
        }

        if (dev.Rgb.Kind != RgbProtocolKind.None)
        {
            mainStack.Children.Add(BuildRgbStrip(dev));
        }

        // The scroller is added last and so fills the space between the top bars and the footer,
        // scrolling only when the content is taller.
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = mainStack
        };
        _rootLayout.Children.Add(scroller);
    }

    /// <summary>
    /// Creates the header: the action buttons are docked right first, and the branding fills what
    /// is left of the row.
    /// </summary>
    private UIElement BuildTopBar()
    {
        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };

        // Actions on the right
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(actions, Dock.Right);

        var editBtn = MakePillButton(_store.EditMode ? "Done" : "Edit", _store.EditMode);
        // Edit mode toggles on the store, then the store is asked to notify listeners, so this
        // window rebuilds with Edit or Done and with editable cells.
        editBtn.Click += (_, _) => { _store.EditMode = !_store.EditMode; _store.NotifyStateChanged(); };

        var pinBtn = MakePillButton(_store.IsPinnedFloating ? "Pinned" : "Pin", _store.IsPinnedFloating);
        pinBtn.Click += (_, _) =>
        {
            _store.IsPinnedFloating = !_store.IsPinnedFloating;
            // Topmost is set to true whether pinning is switched on or off; pinning changes only
            // the drag, hide-on-deactivate and positioning rules.
            Topmost = true;
            _store.NotifyStateChanged();
        };

        var refreshBtn = MakePillButton("↻", false);
        refreshBtn.ToolTip = "Refresh hardware";
        // Refresh only asks the store to rescan; the UI updates when the store reports the change.
        refreshBtn.Click += (_, _) => _store.RefreshAll();

        var closeBtn = MakePillButton("×", false);
        closeBtn.ToolTip = "Hide HUD";
        closeBtn.Click += (_, _) => Hide();

        actions.Children.Add(editBtn);
        actions.Children.Add(pinBtn);
        actions.Children.Add(refreshBtn);
        actions.Children.Add(closeBtn);

        panel.Children.Add(actions);

        // Branding on the left
        var leftBrand = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // The dot's colour follows AutoDetectEnabled, using the bright HUD green or amber,
        // matching the Auto-Sync or Manual label next to it.
        var statusDot = new Ellipse
        {
            Width = 9, Height = 9,
            Fill = new SolidColorBrush(_store.AutoDetectEnabled ? HardwareSkinPanel.HudGreenBright : Color.FromRgb(0xF5, 0x9E, 0x0B)),
            Margin = new Thickness(0, 0, 8, 0)
        };
        var brandText = new TextBlock
        {
            Text = "Macropad HUD",
            Foreground = Brushes.White,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };

        var syncLabel = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(8, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromArgb(0x28, 0x29, 0xCC, 0x75)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x6E, 0x29, 0xCC, 0x75)),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = _store.AutoDetectEnabled ? "Auto-Sync" : "Manual",
                Foreground = new SolidColorBrush(HardwareSkinPanel.HudGreenBright),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold
            }
        };

        leftBrand.Children.Add(statusDot);
        leftBrand.Children.Add(brandText);
        leftBrand.Children.Add(syncLabel);

        var lic = LicenseManager.Shared.Status;
        // The property pattern both checks that BadgeText is not null and binds it, so a license
        // tag is added only when the status supplies one.
        if (lic.BadgeText is { } badge)
        {
            var licTag = new TextBlock
            {
                Text = badge,
                Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0x92, 0x3C)),
                FontSize = 10,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            leftBrand.Children.Add(licTag);
        }

        panel.Children.Add(leftBrand);

        return panel;
    }

    /// <summary>
    /// Creates one pill per device, labelled with its name and active layer; the current device is
    /// drawn in the active style.
    /// </summary>
    private UIElement BuildDeviceSwitcher()
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };

        foreach (var d in _store.Devices)
        {
            // The null-conditional keeps this safe when there is no active device; in that case no
            // pill is highlighted.
            bool active = d.Id == _store.ActiveDevice?.Id;
            var btn = MakePillButton($"{d.DisplayName} (L{d.ActiveLayer})", active);
            // Each handler keeps the id, not the DeviceModel, so selection goes through the store
            // by id.
            var id = d.Id;
            btn.Click += (_, _) => _store.SelectDevice(id);
            stack.Children.Add(btn);
        }

        return stack;
    }

    /// <summary>
    /// Creates the device title row, with layer pills on the right and the name, protocol badge and
    /// inferred layer name on the left.
    /// </summary>
    private UIElement BuildDeviceHeaderAndLayers(DeviceModel dev)
    {
        var mainPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };

        // Layers navigation pills
        var layerStack = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(layerStack, Dock.Right);
        // Makes one pill per layer, from 0 to LayerCount - 1; with a LayerCount of 0 no pills are
        // made.
        for (int l = 0; l < dev.LayerCount; l++)
        {
            bool isActive = l == dev.ActiveLayer;
            var btn = MakePillButton($"L{l}", isActive);
            // The copy is required: a for-loop variable is shared by all iterations, so without it
            // every lambda would see the final value, LayerCount.
            int capturedL = l;
            btn.Click += (_, _) => _store.SetActiveLayer(dev.Id, capturedL);
            layerStack.Children.Add(btn);
        }
        mainPanel.Children.Add(layerStack);

        // Device label metadata
        var labelStack = new StackPanel { Orientation = Orientation.Vertical };
        labelStack.Children.Add(new TextBlock
        {
            Text = $"{dev.DisplayName}  •  {dev.Proto.BadgeText}",
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold
        });
        labelStack.Children.Add(new TextBlock
        {
            Text = $"Layer {dev.ActiveLayer} — {dev.InferredLayerName(dev.ActiveLayer, _store.FocusMap)}",
            Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA0, 0xB2)),
            FontSize = 11.5
        });
        mainPanel.Children.Add(labelStack);

        return mainPanel;
    }

    /// <summary>
    /// Shows the three actions of one tap dance, picked from the active layer, as a three-column
    /// grid of cells that can be clicked in edit mode.
    /// </summary>
    private UIElement BuildTapDanceStrip(DeviceModel dev)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Layer N shows tap dance N - 1, clamped to the list's range. Example with 2 tap dances:
        // layer 0 gives clamp(-1, 0, 1) = 0, layer 2 gives 1, and layer 5 also gives 1.
        int activeTd = Math.Clamp(dev.ActiveLayer - 1, 0, dev.TapDances.Count - 1);
        var td = dev.TapDances[activeTd];

        stack.Children.Add(new TextBlock
        {
            Text = $"TAP DANCE DECODER · TD({activeTd})",
            Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x96, 0xA8)),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        });

        var grid = new UniformGrid { Columns = 3 };

        (int slot, string name, ushort coded)[] slots = {
            (0, "1× TAP", td.OnTap),
            (2, "2× TAP", td.OnDoubleTap),
            (1, "HOLD", td.OnHold)
        };

        // The stored code in each tuple is ignored; each label comes from DecodeTapDance for that
        // layer, tap dance and slot.
        foreach (var (slot, name, _) in slots)
        {
            var decoded = _store.DecodeTapDance(dev, dev.ActiveLayer, activeTd, slot);
            // A cell is highlighted when the device's FlashTarget equals "td-{index}-{slot}"; for
            // example, hold on tap dance 1 matches "td-1-1".
            bool isFlashing = dev.FlashTarget == $"td-{activeTd}-{slot}";

            var cellBorder = new Border
            {
                Margin = new Thickness(3, 0, 3, 0),
                Padding = new Thickness(8, 7, 8, 7),
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(isFlashing
                    ? Color.FromArgb(0x41, 0x29, 0xCC, 0x75)
                    : Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)),
                BorderBrush = new SolidColorBrush(isFlashing
                    ? HardwareSkinPanel.HudGreenBright
                    : Color.FromArgb(0x1E, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(isFlashing ? 1.6 : 1),
                Cursor = _store.EditMode ? Cursors.Hand : Cursors.Arrow
            };

            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            content.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = 9.5,
                Foreground = new SolidColorBrush(isFlashing ? HardwareSkinPanel.HudGreenBright : Color.FromRgb(0x94, 0xA0, 0xB2)),
                TextAlignment = TextAlignment.Center
            });
            content.Children.Add(new TextBlock
            {
                Text = decoded.Title,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            cellBorder.Child = content;

            // The click handler is added only in edit mode; outside edit mode the cells are
            // display only, and the Arrow cursor shows this.
            if (_store.EditMode)
            {
                cellBorder.MouseLeftButtonUp += (_, _) =>
                {
                    // The EditingTarget carries the tap dance index and the slot number rather
                    // than a row and column, and uses the TapDance kind so that OpenRemapDialog
                    // skips the key-cell protection checks.
                    OpenRemapDialog(dev, new EditingTarget(EditingTargetKind.TapDance, dev.Id, dev.ActiveLayer, activeTd, slot, false));
                };
            }

            grid.Children.Add(cellBorder);
        }

        stack.Children.Add(grid);
        return stack;
    }

    /// <summary>
    /// Creates the RGB card: on/off toggle on the left, brightness slider on the right, and preset
    /// swatches filling the centre.
    /// </summary>
    private UIElement BuildRgbStrip(DeviceModel dev)
    {
        var card = new Border
        {
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1)
        };

        var panel = new DockPanel();

        var toggleBtn = MakePillButton(dev.Rgb.IsOn ? "RGB On" : "RGB Off", dev.Rgb.IsOn);
        toggleBtn.Click += (_, _) => _store.ToggleRgb(dev.Id);
        DockPanel.SetDock(toggleBtn, Dock.Left);
        panel.Children.Add(toggleBtn);

        // The slider does not go below 10, so the UI cannot set brightness all the way to zero.
        var brightnessSlider = new Slider
        {
            Minimum = 10,
            Maximum = 255,
            Value = dev.Rgb.Brightness,
            Width = 96,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        brightnessSlider.ValueChanged += (_, e) =>
        {
            // Changes smaller than 3 from the stored brightness are ignored to limit store updates
            // while dragging; for example, from 128, moving to 130 is skipped and moving to 131 is
            // sent.
            if (Math.Abs(e.NewValue - dev.Rgb.Brightness) < 3) return;
            _store.UpdateRgb(dev.Id, brightness: (byte)e.NewValue);
        };
        DockPanel.SetDock(brightnessSlider, Dock.Right);
        panel.Children.Add(brightnessSlider);

        var swatchStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        foreach (var swatch in RgbPresets.Swatches)
        {
            var swatchBtn = new Button
            {
                Width = 15,
                Height = 15,
                Margin = new Thickness(3, 0, 3, 0),
                ToolTip = swatch.Name,
                Cursor = Cursors.Hand,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(swatch.Hex)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x64, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1)
            };

            // A swatch keeps the current effect when RGB is on and otherwise sends effect 1
            // together with the swatch's hue and saturation.
            swatchBtn.Click += (_, _) => _store.UpdateRgb(dev.Id, effect: (byte)(dev.Rgb.IsOn ? dev.Rgb.Effect : 1), hue: swatch.Hue, sat: swatch.Sat);
            swatchStack.Children.Add(swatchBtn);
        }

        panel.Children.Add(swatchStack);

        card.Child = panel;
        return card;
    }

    /// <summary>
    /// Creates the footer. A device with unapplied changes gets Revert, optionally Save Preset, and
    /// Apply; a clean device gets Backup and Restore; both also get Presets and a sync status line.
    /// </summary>
    private UIElement BuildDeviceFooter(DeviceModel dev)
    {
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };

        var pushBtns = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(pushBtns, Dock.Right);

        // Presets browser (label shows the overlay's app, if any)
        string presetLabel = dev.PresetOverlay != null && !string.IsNullOrWhiteSpace(dev.PresetOverlay.AppName)
            ? "Presets · " + dev.PresetOverlay.AppName
            : "Presets";
        var presetsBtn = MakePillButton(presetLabel, false, "Browse built-in & custom presets per device, app, and OS (Clone, Edit & Save)");
        // A new modal presets dialog, owned by this window, is created on each click.
        presetsBtn.Click += (_, _) => { new PresetsDialog(_store, dev) { Owner = this }.ShowDialog(); };
        pushBtns.Children.Add(presetsBtn);

        if (dev.Dirty)
        {
            // Revert unapplied changes
            var revertBtn = MakePillButton("Revert", false);
            revertBtn.Click += (_, _) => _store.RevertDevice(dev.Id);

            // Update / Save the active custom preset in place (only for saved custom presets)
            if (dev.PresetOverlay is { BuiltIn: false } ov && !string.IsNullOrWhiteSpace(ov.PresetId))
            {
                var saveBtn = MakePillButton("Save Preset", false, $"Update custom preset \"{ov.PresetName}\"");
                saveBtn.Click += (_, _) => _store.SaveCurrentAsPreset(dev.Id, ov.PresetName, ov.AppName, "Custom", ov.Os, "Updated from " + dev.DisplayName + ".", ov.PresetId);
                pushBtns.Children.Add(saveBtn);
            }

            // Apply to Device
            var applyBtn = MakePillButton(_store.IsApplyingDeviceId == dev.Id ? "Flashing…" : "Apply to Device", true);
            applyBtn.IsEnabled = _store.IsApplyingDeviceId != dev.Id;
            applyBtn.Click += (_, _) => _store.ApplyToDevice(dev.Id);

            // Revert and Apply are added after any Save button, so the order left to right is
            // Presets, Save, Revert, Apply.
            pushBtns.Children.Add(revertBtn);
            pushBtns.Children.Add(applyBtn);
        }
        else
        {
            var backupBtn = MakePillButton("Backup", false);
            backupBtn.Click += (_, _) => BackupDevice(dev);

            var restoreBtn = MakePillButton("Restore", false);
            restoreBtn.Click += (_, _) => RestoreDevice(dev);

            pushBtns.Children.Add(backupBtn);
            pushBtns.Children.Add(restoreBtn);
        }

        footer.Children.Add(pushBtns);

        var statusText = new TextBlock
        {
            Text = dev.LiveRead ? "Raw HID synced · " + _store.LastRefreshText : "Cached (RawHID busy)",
            Foreground = new SolidColorBrush(Color.FromRgb(0x7E, 0x8A, 0x9C)),
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        footer.Children.Add(statusText);

        return footer;
    }

    /// <summary>
    /// Creates the panel shown when there is no active device, with a button that starts a rescan.
    /// </summary>
    private UIElement BuildEmptyState()
    {
        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(24)
        };

        stack.Children.Add(new TextBlock
        {
            Text = "No Vial or VIA Macropad Detected",
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });

        stack.Children.Add(new TextBlock
        {
            Text = "Connect any USB RawHID (0xFF60:0x61) Vial or VIA macropad.\nMacropad HUD detects devices automatically every 3.5 seconds.",
            Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA0, 0xB2)),
            FontSize = 12,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16)
        });

        var scanBtn = MakePillButton("Scan USB HID Devices", true);
        scanBtn.HorizontalAlignment = HorizontalAlignment.Center;
        scanBtn.Click += (_, _) => _store.RefreshAll();
        stack.Children.Add(scanBtn);

        return stack;
    }

    /// <summary>
    /// Creates the screen shown in place of all device UI when the license check fails: a message
    /// that depends on the state, an import button and a quit button.
    /// </summary>
    private UIElement BuildLicenseGate()
    {
        var status = LicenseManager.Shared.Status;
        // Missing and Expired have fixed texts; any other state shows the status Reason, or a
        // generic failure text when Reason is null.
        string message = status.Kind switch
        {
            LicenseStateKind.Missing => "This commercial/evaluation build requires a signed license file (.lic).",
            LicenseStateKind.Expired => $"The evaluation license for {status.Licensee} expired on {status.ExpiresAt:yyyy-MM-dd}.",
            _ => status.Reason ?? "License verification failed."
        };

        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(28)
        };

        stack.Children.Add(new TextBlock
        {
            Text = "Macropad HUD — License Required",
            Foreground = Brushes.White,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        });

        stack.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = new SolidColorBrush(Color.FromRgb(0xA5, 0xAF, 0xBE)),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 18)
        });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        var importBtn = MakePillButton("Import License (.lic)…", true);
        importBtn.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select Macropad HUD License",
                Filter = "License Files (*.lic)|*.lic|All files (*.*)|*.*"
            };
            // ShowDialog returns a nullable bool, and comparing with true treats both cancel
            // (false) and null as no selection.
            if (dlg.ShowDialog(this) == true)
            {
                // After a successful import, a store refresh is requested; the license gate is
                // checked again on the next rebuild.
                if (LicenseManager.Shared.ImportLicense(dlg.FileName))
                    _store.RefreshAll();
                else
                    MessageBox.Show(this, "That file is not a valid active license for this build.", "Invalid License");
            }
        };
        var quitBtn = MakePillButton("Quit", false);
        quitBtn.Click += (_, _) => _onQuit();

        actions.Children.Add(importBtn);
        actions.Children.Add(quitBtn);
        stack.Children.Add(actions);

        return stack;
    }

    /// <summary>
    /// Runs the protection checks before opening the modal remap dialog; only key targets are
    /// checked, and tap dance targets go straight to the dialog.
    /// </summary>
    private void OpenRemapDialog(DeviceModel dev, EditingTarget target)
    {
        // Safety validation: Block reserved & bricked firmware cells
        if (target.Kind == EditingTargetKind.Key)
        {
            // Cells in ProtectedCells use the key "row,col" with no layer, so they are blocked on
            // every layer and no override is offered.
            if (dev.ProtectedCells.Contains($"{target.RowOrIndex},{target.ColOrSlot}"))
            {
                _store.ShowToast($"Hardware-reserved slot (r{target.RowOrIndex},c{target.ColOrSlot}) cannot be remapped.", isError: true);
                return;
            }

            // Cells in ProtectedLayerCells use the key "layer,row,col", so they are blocked only
            // on that layer and the user can unlock them after confirming.
            if (dev.ProtectedLayerCells.Contains($"{target.Layer},{target.RowOrIndex},{target.ColOrSlot}"))
            {
                // The current keycode is read and decoded only to fill the warning text, for
                // example "0x7E00" through the X4 format.
                ushort currentCode = dev.GetKeycode(target.Layer, target.RowOrIndex, target.ColOrSlot);
                var decoded = _store.Decode(currentCode, dev, target.Layer, null);

                var unlockPrompt = MessageBox.Show(this,
                    $"Layer {target.Layer} (r{target.RowOrIndex},c{target.ColOrSlot}) currently holds {decoded.Title} (0x{currentCode:X4}), a QMK QK_KB/QK_USER firmware keycode commonly used for Bluetooth pairing or hardware modes.\n\nUnlock this slot for editing?",
                    "Unlock Firmware-Custom Key?",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Any answer other than Yes cancels the edit; only a confirmed Yes unlocks the
                // cell on the device model before the dialog opens.
                if (unlockPrompt != MessageBoxResult.Yes) return;
                dev.UnlockLayerCell(target.Layer, target.RowOrIndex, target.ColOrSlot);
            }
        }

        var dialog = new KeyRemapDialog(_store, dev, target) { Owner = this };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Saves the device layout as a JSON file named after the device, with a toast confirming the
    /// file name.
    /// </summary>
    private void BackupDevice(DeviceModel dev)
    {
        // The name is lowercased and each space becomes a hyphen, so "My Pad" gives
        // "my-pad-backup-" followed by the local time in yyyyMMdd-HHmm form.
        string cleanName = dev.DisplayName.ToLowerInvariant().Replace(' ', '-');
        var dlg = new SaveFileDialog
        {
            Title = "Back Up " + dev.DisplayName + " Layout",
            FileName = $"{cleanName}-backup-{DateTime.Now:yyyyMMdd-HHmm}.json",
            Filter = "JSON Backup (*.json)|*.json"
        };

        if (dlg.ShowDialog(this) == true)
        {
            string json = BackupCodec.SerializeBackup(dev);
            // Writes the serialized backup to the chosen path, replacing any file already there.
            File.WriteAllText(dlg.FileName, json);
            _store.ShowToast($"Saved backup to {Path.GetFileName(dlg.FileName)}", isError: false);
        }
    }

    /// <summary>
    /// Loads a .json or .vil layout into the device model through BackupCodec and reports the
    /// outcome as a toast.
    /// </summary>
    private void RestoreDevice(DeviceModel dev)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Restore Layout to " + dev.DisplayName,
            Filter = "Macropad HUD / Vial Layouts (*.json;*.vil)|*.json;*.vil|All files (*.*)|*.*"
        };

        // The dialog starts in the auto-backup folder only if that folder exists; otherwise the
        // dialog's default folder is used.
        if (Directory.Exists(BackupCodec.AutoBackupsRoot)) dlg.InitialDirectory = BackupCodec.AutoBackupsRoot;

        if (dlg.ShowDialog(this) == true)
        {
            string json = File.ReadAllText(dlg.FileName);
            // The codec reports success together with a message, and a failure becomes an error
            // toast rather than an exception.
            var (success, message) = BackupCodec.RestoreIntoDevice(json, dev);
            _store.ShowToast(message, isError: !success);
        }
    }

    /// <summary>
    /// Shared pill-button factory, internal and static so other windows can use the same look; the
    /// active style uses the HUD green accents and dark text.
    /// </summary>
    internal static Button MakePillButton(string text, bool active, string? toolTip = null)
    {
        // Pill-style dark button; active state uses the accent colours.
        return new Button
        {
            Content = text,
            ToolTip = toolTip,
            Margin = new Thickness(4, 0, 0, 0),
            Padding = new Thickness(9, 4, 9, 4),
            FontSize = 11.5,
            FontWeight = active ? FontWeights.Bold : FontWeights.Medium,
            Cursor = Cursors.Hand,
            Background = new SolidColorBrush(active ? HardwareSkinPanel.HudGreen : Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF)),
            Foreground = active ? new SolidColorBrush(Color.FromRgb(0x08, 0x12, 0x0C)) : Brushes.White,
            BorderBrush = new SolidColorBrush(active ? HardwareSkinPanel.HudGreenBright : Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1)
        };
    }
}
