/*
 * Builds a WPF window that lists the device's presets under three tabs. Through the PadStore it is
 * given, the user can load, clone, save, share, delete or restore them. Each list pass takes the
 * store collection chosen by the active tab and narrows it with PresetLibrary.FilterForDevice,
 * using the device, the OS filter and the search text; each remaining preset becomes a card. The
 * tab, OS filter and form mode live in fields, and the Rebuild methods recreate their controls
 * from those fields, so every change is followed by the matching Rebuild calls. One inline form
 * serves both cloning and saving the current layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MacropadHud.Core;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;

namespace MacropadHud.App;

/// <summary>
/// Browse, filter, and apply Official, Custom, and Community presets. Supports cloning layouts,
/// auto-backups, safety filtering, and community creator sharing.
/// </summary>
public sealed class PresetsDialog : Window
{
    /// <summary>
    /// The store supplies every preset collection and performs all load, save, share, delete and
    /// backup actions; the dialog itself holds no preset data.
    /// </summary>
    private readonly PadStore _store;
    private readonly DeviceModel _dev;
    private readonly DockPanel _root;
    private readonly StackPanel _listStack;
    private readonly Border _formPanel;
    private readonly Border _communityWarningPanel;
    private readonly StackPanel _tabBar;
    private readonly TextBox _searchBox;
    private readonly StackPanel _osFilterBar;
    /// <summary>
    /// Compared as a plain string in RebuildList, RebuildTabBar and the tab click handler; in
    /// RebuildList any value other than official or custom selects the community pool.
    /// </summary>
    private string _activeTab = "official"; // official | custom | community
    /// <summary>
    /// Passed unchanged to FilterForDevice; SubmitForm also overwrites it with the OS of a preset
    /// it has just saved.
    /// </summary>
    private string _osFilter = "windows"; // windows | macos | all
    /// <summary>
    /// Set only by OpenCloneForm and cleared by OpenSaveCurrentForm; when non-null, SubmitForm
    /// takes the clone path whatever _isSaveCurrentForm holds.
    /// </summary>
    private DevicePreset? _cloningSource;
    /// <summary>
    /// True only after OpenSaveCurrentForm; if neither form opener has run, SubmitForm does nothing
    /// after its name check.
    /// </summary>
    private bool _isSaveCurrentForm;

    // Form controls
    private readonly TextBlock _formTitle;
    private readonly TextBox _nameBox;
    private readonly TextBox _appBox;
    private readonly ComboBox _osCombo;
    /// <summary>
    /// Shown only when the current layout came from a custom preset; its checked state decides
    /// whether SubmitForm passes an id to overwrite.
    /// </summary>
    private readonly CheckBox _overwriteCheck;
    private readonly Button _submitFormBtn;

    public PresetsDialog(PadStore store, DeviceModel dev)
    {
        _store = store;
        _dev = dev;
        // The resolved profile is upper-cased once and reused in both the window title and the
        // header text.
        var profile = PresetLibrary.ResolveDeviceProfile(dev).ToUpperInvariant();

        Title = $"Presets Library ({profile}) — Macropad HUD";
        Width = 650;
        Height = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(16, 19, 25));
        Foreground = Brushes.White;
        // The window handle exists only from SourceInitialized on, so the dark title bar is
        // requested here.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int useDarkMode = 1;
            NativeMethods.DwmSetWindowAttribute(hwnd, 20, ref useDarkMode, sizeof(int));
        };

        // Reload user presets
        _store.ReloadPresets();

        // Children of this DockPanel dock to the top in the order they are added (header, tab bar,
        // community warning, form, filter bar), and the last child, the scroller, fills the rest.
        // Reordering the Add calls reorders the window.
        _root = new DockPanel { Margin = new Thickness(18), LastChildFill = true };

        // --- Header ---
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var headerBtns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Docking the button row to the right before the title is added lets the title stack fill
        // the remaining header width.
        DockPanel.SetDock(headerBtns, System.Windows.Controls.Dock.Right);

        var saveCurrentBtn = MakeBtn("+ Save Current", accent: true);
        saveCurrentBtn.Click += (_, _) => OpenSaveCurrentForm();

        // The restore button is created only if an auto-backup exists when the window opens; it is
        // not added later while the window stays open.
        if (BackupCodec.FindLatestAutoBackup(dev) is not null)
        {
            var restoreBackupBtn = MakeBtn("Restore Auto-Backup");
            restoreBackupBtn.ToolTip = "Restore the latest automatic backup created before applying a preset";
            restoreBackupBtn.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)); // Amber
            restoreBackupBtn.Click += (_, _) =>
            {
                // On success the dialog closes with DialogResult true so the caller knows the
                // layout changed; on failure the window stays open as it was.
                if (_store.RestoreLatestAutoBackup(_dev.Id))
                {
                    DialogResult = true;
                    Close();
                }
            };
            headerBtns.Children.Add(restoreBackupBtn);
        }

        headerBtns.Children.Add(saveCurrentBtn);

        var folderBtn = MakeBtn("Folder");
        folderBtn.ToolTip = "Open custom Presets folder";
        folderBtn.Click += (_, _) =>
        {
            // CreateDirectory does nothing when the folder exists, and on first use it makes sure
            // the shell has a real folder to open.
            Directory.CreateDirectory(PresetLibrary.UserPresetsRoot);
            // UseShellExecute lets the folder path open through the shell instead of being started
            // as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PresetLibrary.UserPresetsRoot) { UseShellExecute = true });
        };
        headerBtns.Children.Add(folderBtn);

        var closeBtn = MakeBtn("Close");
        closeBtn.Click += (_, _) => Close();
        headerBtns.Children.Add(closeBtn);
        header.Children.Add(headerBtns);

        var titleStack = new StackPanel();
        titleStack.Children.Add(new TextBlock { Text = "Presets Library  •  " + profile, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
        titleStack.Children.Add(new TextBlock { Text = dev.DisplayName + " — per-app & per-OS layouts (firmware-custom slots stay protected)", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(148, 160, 178)) });
        header.Children.Add(titleStack);
        DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
        _root.Children.Add(header);

        // --- Tab Bar ---
        _tabBar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(_tabBar, System.Windows.Controls.Dock.Top);
        _root.Children.Add(_tabBar);

        // --- Community Safety Warning Panel ---
        _communityWarningPanel = new Border
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(11, 9, 11, 9),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(35, 245, 158, 11)), // Amber tint
            BorderBrush = new SolidColorBrush(Color.FromArgb(130, 245, 158, 11)),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = "⚠ Community Presets Safety Notice: These layouts are created by other users. Review keys before clicking Apply. Bootloader/reset codes (QK_BOOT, EE_CLR), QK_KB/QK_USER firmware keys, and hardware slots are blocked automatically, and your device is auto-backed up before loading.",
                Foreground = new SolidColorBrush(Color.FromRgb(253, 230, 138)),
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap,
            }
        };
        DockPanel.SetDock(_communityWarningPanel, System.Windows.Controls.Dock.Top);
        _root.Children.Add(_communityWarningPanel);

        // --- Create / Edit Form Panel (Hidden by default) ---
        _formPanel = new Border
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(35, 41, 204, 117)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(120, 41, 204, 117)),
            BorderThickness = new Thickness(1),
        };
        DockPanel.SetDock(_formPanel, System.Windows.Controls.Dock.Top);
        _root.Children.Add(_formPanel);

        var formStack = new StackPanel();
        _formTitle = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
        var formHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var cancelFormBtn = MakeBtn("Cancel");
        // Cancel only hides the form; the typed text and the mode fields stay until the next Open
        // call overwrites them.
        cancelFormBtn.Click += (_, _) => _formPanel.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(cancelFormBtn, System.Windows.Controls.Dock.Right);
        formHeader.Children.Add(cancelFormBtn);
        formHeader.Children.Add(_formTitle);
        formStack.Children.Add(formHeader);

        var fieldsGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        // Name gets 1.6 shares of width, app name 1 share, and the OS combo only its own width.
        // For example, with 520 pixels left beside the combo, name gets 320 and app gets 200.
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameStack = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
        nameStack.Children.Add(SmallLabel("PRESET NAME"));
        _nameBox = MakeInput("");
        nameStack.Children.Add(_nameBox);
        Grid.SetColumn(nameStack, 0);

        var appStack = new StackPanel();
        appStack.Children.Add(SmallLabel("APP NAME"));
        _appBox = MakeInput("");
        appStack.Children.Add(_appBox);
        Grid.SetColumn(appStack, 1);

        var osStack = new StackPanel();
        osStack.Children.Add(SmallLabel("TARGET OS"));
        _osCombo = new ComboBox { Width = 105, Margin = new Thickness(6, 0, 0, 0) };
        // Index 0 is Windows and 1 is macOS. OpenCloneForm, OpenSaveCurrentForm and SubmitForm all
        // map OS strings to and from these indices, so the item order must not change.
        _osCombo.ItemsSource = new[] { "Windows", "macOS" };
        _osCombo.SelectedIndex = 0;
        osStack.Children.Add(_osCombo);
        Grid.SetColumn(osStack, 2);

        fieldsGrid.Children.Add(nameStack);
        fieldsGrid.Children.Add(appStack);
        fieldsGrid.Children.Add(osStack);
        formStack.Children.Add(fieldsGrid);

        var submitRow = new DockPanel();
        _submitFormBtn = MakeBtn("Save Preset", accent: true);
        _submitFormBtn.Click += (_, _) => SubmitForm();
        DockPanel.SetDock(_submitFormBtn, System.Windows.Controls.Dock.Right);
        submitRow.Children.Add(_submitFormBtn);

        // The checkbox starts with no text; OpenSaveCurrentForm fills in its content with the
        // preset name when it shows it.
        _overwriteCheck = new CheckBox
        {
            Foreground = Brushes.White,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        // Added after the right-docked submit button, so it takes the remaining space to the left
        // in that row.
        submitRow.Children.Add(_overwriteCheck);
        formStack.Children.Add(submitRow);

        _formPanel.Child = formStack;

        // --- OS Filter Bar ---
        var filterDock = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(filterDock, System.Windows.Controls.Dock.Top);
        _root.Children.Add(filterDock);

        _osFilterBar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        DockPanel.SetDock(_osFilterBar, System.Windows.Controls.Dock.Left);
        filterDock.Children.Add(_osFilterBar);

        _searchBox = MakeInput("");
        _searchBox.Margin = new Thickness(10, 0, 0, 0);
        _searchBox.ToolTip = "Filter by app name (T3 Code, Photoshop, Lightroom, Premiere, Claude, Resolve, VS Code, Figma...)";
        // Every keystroke rebuilds the whole list from the store, so the search applies at once
        // without a separate button.
        _searchBox.TextChanged += (_, _) => RebuildList();
        filterDock.Children.Add(_searchBox);

        // --- List (Scrollable) ---
        _listStack = new StackPanel();
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _listStack,
        };
        // Added last so the DockPanel gives it all remaining height; the ScrollViewer scrolls the
        // cards once they outgrow that space.
        _root.Children.Add(scroller);

        Content = _root;

        // These builds run only after every field is assigned, because each reads _activeTab,
        // _osFilter or _searchBox.
        RebuildTabBar();
        RebuildOsFilterBar();
        RebuildList();
    }

    /// <summary>
    /// Recreates every tab button so the highlight follows _activeTab. It is also called from its
    /// own click handlers, which keep running even though their button has just been removed from
    /// the bar.
    /// </summary>
    private void RebuildTabBar()
    {
        _tabBar.Children.Clear();
        var tabs = new[]
        {
            ("official", "Official"),
            ("custom", "My Presets"),
            ("community", "Community"),
        };

        foreach (var (id, label) in tabs)
        {
            var selected = _activeTab == id;
            var btn = MakeBtn(label, accent: selected);
            // The selected community tab gets an amber fill in place of the accent green, matching
            // the amber warning panel.
            if (id == "community" && selected)
            {
                btn.Background = new SolidColorBrush(Color.FromRgb(245, 158, 11)); // Amber
                btn.BorderBrush = new SolidColorBrush(Color.FromRgb(251, 191, 36));
            }

            // The deconstructed id is a fresh variable on each pass of the foreach, so each
            // handler captures its own tab id.
            btn.Click += async (_, _) =>
            {
                _activeTab = id;
                _communityWarningPanel.Visibility = _activeTab == "community" ? Visibility.Visible : Visibility.Collapsed;
                // Rebuilding before the await shows the new highlight and the refresh button right
                // away while community presets load.
                RebuildTabBar();

                // Community presets are fetched only when the collection is empty; after that,
                // switching back to the tab reuses them until the refresh button is clicked.
                if (_activeTab == "community" && _store.CommunityPresets.Count == 0)
                {
                    await _store.RefreshCommunityPresetsAsync();
                }
                RebuildList();
            };
            _tabBar.Children.Add(btn);
        }

        // Refresh button for community
        if (_activeTab == "community")
        {
            // The label reads the store's loading flag at the moment the bar is built; the bar is
            // rebuilt after the await, so the flag is read again then.
            var refreshBtn = MakeBtn(_store.IsLoadingCommunityPresets ? "Loading…" : "↻ Refresh");
            refreshBtn.Click += async (_, _) =>
            {
                await _store.RefreshCommunityPresetsAsync();
                RebuildTabBar();
                RebuildList();
            };
            _tabBar.Children.Add(refreshBtn);
        }
    }

    /// <summary>
    /// Same rebuild pattern as the tab bar: buttons are recreated so the accent marks the current
    /// _osFilter.
    /// </summary>
    private void RebuildOsFilterBar()
    {
        _osFilterBar.Children.Clear();
        var filters = new[]
        {
            ("windows", "Windows"),
            ("macos", "macOS"),
            ("all", "All OS"),
        };

        foreach (var (id, label) in filters)
        {
            var selected = _osFilter == id;
            var btn = MakeBtn(label, accent: selected);
            btn.Click += (_, _) =>
            {
                _osFilter = id;
                RebuildOsFilterBar();
                RebuildList();
            };
            _osFilterBar.Children.Add(btn);
        }
    }

    /// <summary>
    /// Clears and refills the cards from the store on every call, so tab, filter, search and store
    /// changes all show through the same path.
    /// </summary>
    private void RebuildList()
    {
        _listStack.Children.Clear();

        // Official means built-in presets, custom means presets that are neither built-in nor
        // community, and any other tab reads the store's separate CommunityPresets collection.
        IEnumerable<DevicePreset> sourcePool = _activeTab switch
        {
            "official" => _store.AvailablePresets.Where(p => p.BuiltIn),
            "custom" => _store.AvailablePresets.Where(p => !p.BuiltIn && !p.Community),
            _ => _store.CommunityPresets,
        };

        var filtered = PresetLibrary.FilterForDevice(sourcePool, _dev, _osFilter, _searchBox.Text);

        // With no matches, a single centred hint replaces the cards, worded differently for the
        // community tab, and the method returns early.
        if (filtered.Count == 0)
        {
            _listStack.Children.Add(new TextBlock
            {
                Text = _activeTab == "community"
                    ? "No community presets match this device and OS yet. Share yours from My Presets!"
                    : "No presets match this device and filter. Click '+ Save Current' to create a custom preset.",
                Foreground = new SolidColorBrush(Color.FromRgb(148, 160, 178)),
                FontSize = 12,
                Margin = new Thickness(4, 24, 4, 4),
                TextAlignment = TextAlignment.Center,
            });
            return;
        }

        foreach (var preset in filtered)
        {
            _listStack.Children.Add(BuildPresetCard(preset));
        }
    }

    /// <summary>
    /// Builds one card: action buttons docked right, a title row with the name and chips, the
    /// description, and an optional layer preview.
    /// </summary>
    private UIElement BuildPresetCard(DevicePreset preset)
    {
        // A null overlay makes the chain yield null, and null == true is false, so no card is
        // marked active; ids match ignoring case.
        var isActive = _dev.PresetOverlay?.PresetId.Equals(preset.Id, StringComparison.OrdinalIgnoreCase) == true;

        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(isActive
                ? Color.FromArgb(32, 41, 204, 117)
                : Color.FromArgb(18, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(isActive
                ? HardwareSkinPanel.HudGreen
                : Color.FromArgb(28, 255, 255, 255)),
            BorderThickness = new Thickness(1),
        };

        var cardStack = new StackPanel();
        var topRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };

        var actionBtns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        DockPanel.SetDock(actionBtns, System.Windows.Controls.Dock.Right);

        var cloneBtn = MakeBtn("Clone & Edit");
        cloneBtn.Click += (_, _) => OpenCloneForm(preset);
        actionBtns.Children.Add(cloneBtn);

        // Share and Delete appear only for user presets, the same condition that defines the
        // custom tab's pool.
        if (!preset.BuiltIn && !preset.Community)
        {
            // Share to Community
            var shareBtn = MakeBtn("Share");
            shareBtn.Foreground = new SolidColorBrush(Color.FromRgb(96, 165, 250));
            shareBtn.ToolTip = "Validate & publish to Keyatlas Community and copy share link";
            shareBtn.Click += async (_, _) =>
            {
                await _store.ShareCustomPresetAsync(preset);
            };
            actionBtns.Children.Add(shareBtn);

            // Delete Custom Preset
            var deleteBtn = MakeBtn("Delete");
            deleteBtn.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
            deleteBtn.Click += (_, _) =>
            {
                _store.DeleteCustomPreset(preset);
                // The list is rebuilt from the store afterwards so the cards match the store's
                // collections.
                RebuildList();
            };
            actionBtns.Children.Add(deleteBtn);
        }

        var applyBtn = MakeBtn("Load", accent: true);
        applyBtn.Click += (_, _) =>
        {
            // Loads the preset without edit mode, then closes with DialogResult true, as the
            // restore and clone paths do.
            _store.ApplyPreset(preset, _dev.Id, enterEditMode: false);
            DialogResult = true;
            Close();
        };
        actionBtns.Children.Add(applyBtn);
        topRow.Children.Add(actionBtns);

        var titleGroup = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        titleGroup.Children.Add(new TextBlock
        {
            Text = preset.Name,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Presets whose OS is windows, ignoring case, get a blue chip; every other OS string gets
        // the grey one.
        titleGroup.Children.Add(MakeChip(preset.OsDisplayName, preset.Os.Equals("windows", StringComparison.OrdinalIgnoreCase) ? Color.FromRgb(59, 130, 246) : Color.FromRgb(148, 160, 178)));
        // Built-in presets show their category; all others, community presets included, show
        // "Custom" in purple.
        titleGroup.Children.Add(MakeChip(preset.BuiltIn ? preset.Category : "Custom", preset.BuiltIn ? Color.FromRgb(120, 134, 152) : Color.FromRgb(168, 85, 247)));
        if (isActive)
        {
            titleGroup.Children.Add(MakeChip("Active", HardwareSkinPanel.HudGreenBright));
        }
        topRow.Children.Add(titleGroup);

        cardStack.Children.Add(topRow);
        cardStack.Children.Add(new TextBlock
        {
            Text = preset.Description,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(165, 175, 190)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 5),
        });

        if (preset.LayerNames != null && preset.LayerNames.Count > 0)
        {
            var layerWrap = new WrapPanel();
            // At most five layer names are previewed; a preset with seven layers shows L0 to L4
            // and leaves out the rest.
            for (int i = 0; i < Math.Min(5, preset.LayerNames.Count); i++) // preview up to 5 layer names
            {
                layerWrap.Children.Add(new Border
                {
                    Margin = new Thickness(0, 0, 5, 2),
                    Padding = new Thickness(6, 2, 6, 2),
                    CornerRadius = new CornerRadius(5),
                    Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
                    Child = new TextBlock
                    {
                        Text = $"L{i}: {preset.LayerNames[i]}",
                        FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"),
                        FontSize = 9.5,
                        Foreground = new SolidColorBrush(Color.FromRgb(190, 200, 214)),
                    }
                });
            }
            cardStack.Children.Add(layerWrap);
        }

        card.Child = cardStack;
        return card;
    }

    /// <summary>
    /// Puts the form into clone mode and pre-fills it from the source. For example, AppName
    /// "Photoshop" with OsDisplayName "macOS" and Os "macos" gives the name "Photoshop (macOS)
    /// Custom" and selects combo index 1.
    /// </summary>
    private void OpenCloneForm(DevicePreset source)
    {
        _cloningSource = source;
        _isSaveCurrentForm = false;
        _formTitle.Text = $"Clone & Edit \"{source.Name}\"";
        _nameBox.Text = $"{source.AppName} ({source.OsDisplayName}) Custom";
        _appBox.Text = source.AppName;
        // Any OS string other than macos, compared ignoring case, selects Windows.
        _osCombo.SelectedIndex = source.Os.Equals("macos", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        // The overwrite option is hidden because the clone path in SubmitForm never reads the
        // checkbox.
        _overwriteCheck.Visibility = Visibility.Collapsed;
        _submitFormBtn.Content = "Clone & Enter Edit Mode";
        _formPanel.Visibility = Visibility.Visible;
        _nameBox.Focus();
    }

    /// <summary>
    /// Puts the form into save-current mode. It offers to update the source preset only when the
    /// current overlay is non-built-in and has a non-empty preset id.
    /// </summary>
    private void OpenSaveCurrentForm()
    {
        _cloningSource = null;
        _isSaveCurrentForm = true;
        _formTitle.Text = "Save Current Device Layout as Custom Preset";

        var overlay = _dev.PresetOverlay;
        if (overlay is not null && !overlay.BuiltIn && !string.IsNullOrEmpty(overlay.PresetId))
        {
            _nameBox.Text = overlay.PresetName;
            _appBox.Text = overlay.AppName;
            _osCombo.SelectedIndex = overlay.Os.Equals("macos", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            _overwriteCheck.Content = $"Update existing \"{overlay.PresetName}\"";
            _overwriteCheck.IsChecked = true;
            _overwriteCheck.Visibility = Visibility.Visible;
        }
        else
        {
            // Without such an overlay, the name falls back from the overlay's app name to the
            // device name. For example, no overlay on a device named "Pad" yields "Pad Custom"
            // with app "Custom".
            _nameBox.Text = $"{overlay?.AppName ?? _dev.DisplayName} Custom";
            _appBox.Text = overlay?.AppName ?? "Custom";
            _osCombo.SelectedIndex = 0;
            // Unchecking here stops a tick left from an earlier opening from turning this save
            // into an overwrite.
            _overwriteCheck.IsChecked = false;
            _overwriteCheck.Visibility = Visibility.Collapsed;
        }

        _submitFormBtn.Content = "Save Custom Preset";
        _formPanel.Visibility = Visibility.Visible;
        _nameBox.Focus();
    }

    /// <summary>
    /// Reads the shared form fields and dispatches on mode: the clone path closes the window, while
    /// the save-current path stays open and refreshes the list.
    /// </summary>
    private void SubmitForm()
    {
        var name = _nameBox.Text.Trim();
        // An empty or whitespace-only name does nothing and leaves the form open.
        if (string.IsNullOrEmpty(name)) return;

        // A blank app name defaults to "Custom"; for example, "  " becomes "Custom" and " Figma "
        // becomes "Figma".
        var appName = string.IsNullOrWhiteSpace(_appBox.Text) ? "Custom" : _appBox.Text.Trim();
        var os = _osCombo.SelectedIndex == 1 ? "macos" : "windows";

        if (_cloningSource is not null)
        {
            _store.CloneAndEditPreset(_cloningSource, name, appName, os, _dev.Id);
            DialogResult = true;
            Close();
            return;
        }

        if (_isSaveCurrentForm)
        {
            string? overwriteId = null;
            // The overlay is checked again at submit time, so an id is passed only if the box is
            // ticked and the current overlay is still non-built-in.
            if (_overwriteCheck.IsChecked == true && _dev.PresetOverlay is { BuiltIn: false } activeOverlay)
            {
                overwriteId = activeOverlay.PresetId;
            }

            _store.SaveCurrentAsPreset(_dev.Id, name, appName, "Custom", os, $"Saved from {_dev.DisplayName}.", overwriteId);
            // The OS filter switches to the saved preset's OS and both the bar and the list are
            // rebuilt, so the filter does not hide a preset saved for the other OS.
            _osFilter = os;
            _formPanel.Visibility = Visibility.Collapsed;
            RebuildOsFilterBar();
            RebuildList();
        }
    }

    // Factories
    private static TextBlock SmallLabel(string text) => new TextBlock
    {
        Text = text,
        FontSize = 9.5,
        FontWeight = FontWeights.SemiBold,
        Foreground = new SolidColorBrush(Color.FromRgb(148, 160, 178)),
        Margin = new Thickness(0, 0, 0, 3),
    };

    /// <summary>
    /// Every text box gets this dark input style; all callers pass an empty initial text.
    /// </summary>
    private static TextBox MakeInput(string text) => new TextBox
    {
        Text = text,
        Background = new SolidColorBrush(Color.FromRgb(26, 31, 40)),
        Foreground = Brushes.White,
        CaretBrush = Brushes.White,
        BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
        Padding = new Thickness(8, 5, 8, 5),
        FontSize = 11.5,
    };

    /// <summary>
    /// The chip background reuses the chip colour at alpha 40 of 255, so the tint always matches
    /// the text colour.
    /// </summary>
    private static Border MakeChip(string text, Color color) => new Border
    {
        Margin = new Thickness(6, 0, 0, 0),
        Padding = new Thickness(6, 1.5, 6, 1.5),
        CornerRadius = new CornerRadius(8),
        Background = new SolidColorBrush(Color.FromArgb(40, color.R, color.G, color.B)),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 9.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(color),
        }
    };

    /// <summary>
    /// Accent buttons are bold with the HUD green fill and dark text; the others are medium weight
    /// on a dark fill. The left margin of 4 spaces out buttons placed side by side.
    /// </summary>
    private static Button MakeBtn(string text, bool accent = false) => new Button
    {
        Content = text,
        Margin = new Thickness(4, 0, 0, 0),
        Padding = new Thickness(10, 5, 10, 5),
        FontSize = 11,
        FontWeight = accent ? FontWeights.Bold : FontWeights.Medium,
        Cursor = Cursors.Hand,
        Background = new SolidColorBrush(accent ? HardwareSkinPanel.HudGreen : Color.FromRgb(30, 36, 46)),
        Foreground = accent ? new SolidColorBrush(Color.FromRgb(8, 18, 12)) : Brushes.White,
        BorderBrush = new SolidColorBrush(accent ? HardwareSkinPanel.HudGreenBright : Color.FromArgb(40, 255, 255, 255)),
        BorderThickness = new Thickness(1),
    };
}
