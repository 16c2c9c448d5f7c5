/*
 * Holds the app-wide state for connected macropads and turns user actions into device, preset and
 * config changes. Endpoints are found and device models are loaded on the thread pool. The
 * finished list is then swapped into Devices on the dispatcher, so readers always see either a
 * whole old list or a whole new one. Key edits are staged in memory and flagged Dirty until
 * ApplyToDevice writes them to the device, and a refresh carries staged edits over. Live keycodes
 * from the watcher light up the matching slot. Every visible change ends in StateChanged, which
 * the UI listens to, and Dispose stops polling and watching.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using MacropadHud.Core;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;

namespace MacropadHud.App;

public sealed class PadStore : IDisposable
{
    /// <summary>
    /// The file sits in the roaming application-data folder. It maps each device id to the id of
    /// the preset last loaded or saved on it, so a device seen for the first time in a session gets
    /// its labels back.
    /// </summary>
    private static string ActivePresetsStatePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Macropad HUD", "active-presets.json");
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly WinRawHidBackend _backend = new();
    private readonly WinHidInputWatcher _watcher = new();
    /// <summary>
    /// Filled only by a refresh, from the endpoints that passed the license filter. ApplyToDevice
    /// and UpdateRgb read it to reach a device, and fall back to an endpoint built from the
    /// device's own ids when the id is absent.
    /// </summary>
    private readonly Dictionary<string, RawHidEndpointInfo> _endpointsById = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the pending 40 ms live-RGB write for each device. A new UpdateRgb cancels the older
    /// entry, so only the last change in a burst is sent.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _rgbWriteCts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the pending 500 ms RGB save for each device. It is debounced separately from the live
    /// write, so a save happens once the user stops changing values.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _rgbSaveCts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kept in memory only, so colorway choices last for this session alone.
    /// </summary>
    private readonly Dictionary<string, string> _colorwayByDevice = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Windows.Threading.DispatcherTimer _pollTimer;
    /// <summary>
    /// Endpoint ids seen by the last completed refresh. CheckHotplug compares against this set to
    /// decide whether another refresh is needed.
    /// </summary>
    private HashSet<string> _lastEndpointIds = new(StringComparer.OrdinalIgnoreCase);

    public List<DeviceModel> Devices { get; private set; } = new();
    public List<DevicePreset> AvailablePresets { get; private set; } = new();
    public List<DevicePreset> CommunityPresets { get; private set; } = new();
    public bool IsLoadingCommunityPresets { get; private set; }
    public string? SelectedDeviceId { get; private set; }
    public bool AutoDetectEnabled => _watcher.IsActive;
    public string LastRefreshText { get; private set; } = "";
    public Dictionary<string, string> WorkspaceMap { get; private set; } = new();
    public Dictionary<ushort, FocusAppBinding> FocusMap { get; private set; } = new();
    /// <summary>
    /// Runs as a field initializer, so the saved map is loaded before the constructor body calls
    /// RefreshAll.
    /// </summary>
    private Dictionary<string, string> _activePresetIdByDevice = LoadActivePresetsState();
    public bool IsPinnedFloating { get; set; }
    public bool EditMode { get; set; }
    public string? IsApplyingDeviceId { get; private set; }
    public string? ToastMessage { get; private set; }
    public bool ToastIsError { get; private set; }

    public event Action? StateChanged;
    public event Action? ToggleHudRequested;

    /// <summary>
    /// Falls back to the first device when nothing is selected or the selection has disappeared,
    /// and is null only when Devices is empty.
    /// </summary>
    public DeviceModel? ActiveDevice =>
        Devices.FirstOrDefault(d => d.Id.Equals(SelectedDeviceId, StringComparison.OrdinalIgnoreCase)) ?? Devices.FirstOrDefault();

    public PadStore(System.Windows.Threading.Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        ReloadConfigs();

        // Watcher events are marshalled to the dispatcher before touching state.
        _watcher.DeviceKeycodeReceived += (devId, qmk) => _dispatcher.BeginInvoke(() => HandleLiveKeycode(devId, qmk));
        // These events arrive on the watcher's thread. They are queued with BeginInvoke rather
        // than run inline, so the handlers never block the watcher.
        _watcher.ToggleHudHotkeyPressed += () => _dispatcher.BeginInvoke(() => ToggleHudRequested?.Invoke());

        // Hotplug polling runs every 3.5 seconds. Each tick only enumerates endpoints and triggers
        // a full refresh when the set of ids has changed.
        _pollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        _pollTimer.Tick += (_, _) => CheckHotplug();
        _pollTimer.Start();

        // The first device load starts here. Devices stays empty until the background refresh
        // posts its result.
        RefreshAll();
    }

    /// <summary>
    /// Sizes the window from the active device's layout, and adds 36 px of height when there is
    /// more than one device, to make room for the device switcher.
    /// </summary>
    public Size PreferredWindowSize()
    {
        var extra = Devices.Count > 1 ? 36 : 0;
        var dev = ActiveDevice;
        if (dev == null) return new Size(460, 340);
        if (dev.IsSingleKnob) return new Size(470, 645 + extra);

        // The column count is the highest Col + 1 among real (non-decal) keys, and 4 when there
        // are none. For example, keys up to Col 5 give 6 columns, so the width is 6*82+210 = 702.
        // Three columns give 456, which is clamped up to 640.
        var cols = dev.Keys.Where(k => !k.Decal).Select(k => k.Col + 1).DefaultIfEmpty(4).Max();
        // Four columns or fewer with exactly three encoders get a fixed, wider 780x650 layout
        // instead of the formula.
        if (cols <= 4 && dev.Encoders.Count == 3) return new Size(780, 650 + extra);
        var width = Math.Clamp(cols * 82 + 210, 640, 860);
        return new Size(width, 650 + extra);
    }

    public string GetSelectedColorway(DeviceModel dev, HardwareSkinManifest manifest)
    {
        // A stored choice is used only if the manifest still lists it. Otherwise the first
        // colorway wins, so the manifest must list at least one colorway.
        if (_colorwayByDevice.TryGetValue(dev.Id, out var cid) &&
            manifest.Colorways.Any(c => c.Id == cid))
            return cid;
        return manifest.Colorways[0].Id;
    }

    public void SetSelectedColorway(string deviceId, string colorwayId)
    {
        _colorwayByDevice[deviceId] = colorwayId;
        NotifyStateChanged();
    }

    public void SelectDevice(string id)
    {
        // Unlike most lookups here, this one uses plain string equality, so the id must match the
        // device's case exactly.
        if (!Devices.Any(d => d.Id == id)) return;
        if (SelectedDeviceId != id)
        {
            SelectedDeviceId = id;
            NotifyStateChanged();
        }
    }

    public void SetActiveLayer(string deviceId, int layer)
    {
        var dev = Devices.FirstOrDefault(d => d.Id == deviceId);
        if (dev == null) return;
        // The layer is clamped to the device's range. For example, layer 7 on a 4-layer device
        // becomes 3, and a device reporting 0 layers always gets layer 0.
        dev.ActiveLayer = Math.Clamp(layer, 0, Math.Max(0, dev.LayerCount - 1));
        NotifyStateChanged();
    }

    public KeyAction Decode(ushort code, DeviceModel dev, int layer, string? labelOverride = null)
    {
        // An explicit label wins over the preset overlay's fallback label for that layer and code.
        // When both are null, KeycodeCatalog names the code itself.
        var label = labelOverride ?? dev.PresetOverlay?.GetFallbackLabel(layer, code);
        return KeycodeCatalog.Decode(code, dev.Proto.IsVialLegacyMouse, dev.IsWindowsLayer(layer), WorkspaceMap, FocusMap, label);
    }

    public KeyAction DecodeKey(DeviceModel dev, int layer, int row, int col)
    {
        var code = dev.GetKeycode(layer, row, col);
        var custom = dev.PresetOverlay?.GetKeyLabel(layer, row, col, code);
        return Decode(code, dev, layer, custom);
    }

    public KeyAction DecodeEncoder(DeviceModel dev, int layer, int index, bool cw)
    {
        var code = dev.GetEncoderKeycode(layer, index, cw);
        var custom = dev.PresetOverlay?.GetEncoderLabel(layer, index, cw, code);
        return Decode(code, dev, layer, custom);
    }

    public KeyAction DecodeTapDance(DeviceModel dev, int layer, int index, int slot)
    {
        // An unknown tap-dance index decodes as keycode 0 rather than throwing.
        if (index < 0 || index >= dev.TapDances.Count) return Decode(0, dev, layer);
        var td = dev.TapDances[index];
        // Slots 0 to 2 are tap, hold and double tap. Every other value, negative ones included,
        // maps to tap-hold.
        var code = slot switch
        {
            0 => td.OnTap,
            1 => td.OnHold,
            2 => td.OnDoubleTap,
            _ => td.OnTapHold
        };
        var custom = dev.PresetOverlay?.GetTapDanceLabel(index, slot, code);
        return Decode(code, dev, layer, custom);
    }

    public string StatusBadgeText()
    {
        // Licensing is checked first, so an unauthorized install shows "LIC" even with devices
        // attached.
        if (!LicenseManager.Shared.IsAuthorized) return "LIC";
        if (Devices.Count == 0) return "HUD";
        // Each device shows its badge prefix followed by its active layer. For example, two
        // devices on layers 0 and 2 produce prefix0·prefix2.
        return string.Join("·", Devices.Select(d => $"{d.ShortBadgePrefix}{d.ActiveLayer}"));
    }

    /// <summary>
    /// Rereads the workspace shortcuts, the focus-app bindings and the preset list from disk.
    /// RefreshAll calls this before every device load, so edits made to those files outside the app
    /// are picked up.
    /// </summary>
    public void ReloadConfigs()
    {
        WorkspaceMap = KeycodeCatalog.LoadWorkspaceShortcuts();
        FocusMap = KeycodeCatalog.LoadFocusApps();
        AvailablePresets = PresetLibrary.LoadAllPresets();
    }

    public void ReloadPresets()
    {
        AvailablePresets = PresetLibrary.LoadAllPresets();
    }

    public async Task RefreshCommunityPresetsAsync()
    {
        // The loading flag is raised before the network await so the UI can show progress. It is
        // cleared on the dispatcher afterwards.
        IsLoadingCommunityPresets = true;
        NotifyStateChanged();
        var (ok, presets, err) = await PresetLibrary.FetchCommunityPresetsAsync();
        await _dispatcher.InvokeAsync(() =>
        {
            IsLoadingCommunityPresets = false;
            // On failure the previously fetched community list is kept, and only a toast reports
            // the error.
            if (ok) CommunityPresets = presets;
            else ShowToast("Could not load community presets: " + err, true);
            NotifyStateChanged();
        });
    }

    public async Task ShareCustomPresetAsync(DevicePreset preset)
    {
        // The safety check runs before any network call, so a preset with errors is never
        // published. Only the first error is shown.
        var safetyErrors = PresetLibrary.ValidatePresetSafety(preset, isVialLegacyMouse: false);
        if (safetyErrors.Count > 0)
        {
            ShowToast("Blocked by safety check: " + safetyErrors[0], true);
            return;
        }
        ShowToast($"Validating & publishing \"{preset.Name}\" to Keyatlas…");
        var (ok, shareUrl, err) = await PresetLibrary.PublishCommunityPresetAsync(preset, Environment.UserName);
        await _dispatcher.InvokeAsync(() =>
        {
            if (ok && !string.IsNullOrEmpty(shareUrl))
            {
                // A failure to copy to the clipboard does not turn a successful share into an
                // error.
                try { Clipboard.SetText(shareUrl); } catch { /* ignore clipboard issues */ }
                ShowToast($"Shared! Link copied: {shareUrl}");
                // The community list is refreshed without awaiting, so the newly shared preset
                // appears once that fetch finishes.
                _ = RefreshCommunityPresetsAsync();
            }
            else ShowToast("Share blocked: " + err, true);
        });
    }

    /// <summary>
    /// A missing file, a JSON error or a null document all give an empty map. The result is rebuilt
    /// with a case-insensitive comparer, because the serializer's dictionary compares keys with
    /// case.
    /// </summary>
    private static Dictionary<string, string> LoadActivePresetsState()
    {
        try
        {
            if (File.Exists(ActivePresetsStatePath))
            {
                var data = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ActivePresetsStatePath));
                if (data != null) return new Dictionary<string, string>(data, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { /* ignore */ }
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private void PersistActivePreset(string deviceId, string? presetId)
    {
        // A null or blank preset id forgets the device's entry rather than storing an empty value.
        if (string.IsNullOrWhiteSpace(presetId)) _activePresetIdByDevice.Remove(deviceId);
        else _activePresetIdByDevice[deviceId] = presetId;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ActivePresetsStatePath)!);
            // The whole map is rewritten each time. Write failures are swallowed, so the in-memory
            // map can be ahead of the file until the next successful write.
            File.WriteAllText(ActivePresetsStatePath, JsonSerializer.Serialize(_activePresetIdByDevice));
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Order matters: the safety check comes first, then a backup of the current mapping, then the
    /// in-memory load, then persisting the choice. Nothing is written to the device here;
    /// ApplyToDevice does that.
    /// </summary>
    public void ApplyPreset(DevicePreset preset, string deviceId, bool enterEditMode = false)
    {
        var dev = Devices.FirstOrDefault(d => d.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
        if (dev == null) return;

        var safetyErrors = PresetLibrary.ValidatePresetSafety(preset, dev.Proto.IsVialLegacyMouse);
        if (safetyErrors.Count > 0)
        {
            ShowToast("Blocked unsafe preset: " + safetyErrors[0], true);
            return;
        }

        // Automatic backup before any overwrite.
        // Fail closed: if the backup can't be written, don't apply.
        try
        {
            BackupCodec.CreateAutoBackup(dev, preset.Id);
        }
        catch (Exception ex)
        {
            ShowToast("Auto-backup failed — preset not applied: " + ex.Message, true);
            return;
        }

        // This runs only after the backup has succeeded, so every overwrite of the in-memory
        // mapping has a restore point.
        PresetLibrary.ApplyPreset(preset, dev);
        PersistActivePreset(deviceId, preset.Id);
        if (enterEditMode) EditMode = true;
        ShowToast($"Auto-backed up & loaded {preset.Name} — click Apply to flash" + (enterEditMode ? " (Edit Mode on)" : ""));
    }

    public bool RestoreLatestAutoBackup(string deviceId)
    {
        var dev = Devices.FirstOrDefault(d => d.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
        if (dev == null) return false;
        var path = BackupCodec.FindLatestAutoBackup(dev);
        if (path == null) { ShowToast("No auto-backup found yet for " + dev.DisplayName, true); return false; }
        // The backup is restored only into the in-memory model, like a preset load. The device
        // keeps its old mapping until Apply.
        var (ok, message) = BackupCodec.RestoreIntoDevice(File.ReadAllText(path), dev);
        ShowToast(ok ? $"Restored {Path.GetFileName(path)} — click Apply to flash" : message, !ok);
        return ok;
    }

    public DevicePreset? CloneAndEditPreset(DevicePreset source, string newName, string appName, string os, string deviceId)
    {
        try
        {
            // The clone is written before the list is reloaded. ApplyPreset does not need it in
            // AvailablePresets, but the preset pickers do.
            var userPreset = PresetLibrary.ClonePreset(source, newName, appName, os);
            ReloadPresets();
            ApplyPreset(userPreset, deviceId, enterEditMode: true);
            // This replaces ApplyPreset's own toast. ApplyPreset's hide timer compares the message
            // text, so it will not clear this one early.
            ShowToast($"Cloned \"{userPreset.Name}\" — edit keys, then Save or Apply");
            return userPreset;
        }
        catch (Exception ex)
        {
            ShowToast("Clone failed: " + ex.Message, true);
            return null;
        }
    }

    public DevicePreset? SaveCurrentAsPreset(string deviceId, string name, string appName,
        string category, string os, string description, string? overwriteCustomId = null)
    {
        var dev = Devices.FirstOrDefault(d => d.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
        if (dev == null) return null;
        try
        {
            // The preset is captured from the device's current in-memory mapping, including staged
            // edits. Passing overwriteCustomId lets an existing custom preset be replaced instead
            // of creating a new one.
            var preset = PresetLibrary.CapturePreset(dev, name, appName, category, os, description,
                FocusMap, overwriteCustomId);
            // The overlay is rebuilt from what was just saved, so the labels on screen match the
            // stored preset exactly.
            dev.PresetOverlay = PresetLibrary.BuildOverlay(preset, dev.Proto.IsVialLegacyMouse);
            PersistActivePreset(deviceId, preset.Id);
            ReloadPresets();
            ShowToast($"Saved custom preset \"{preset.Name}\"");
            return preset;
        }
        catch (Exception ex)
        {
            ShowToast("Save failed: " + ex.Message, true);
            return null;
        }
    }

    public void DeleteCustomPreset(DevicePreset preset)
    {
        // Built-in presets are ignored without a message.
        if (preset.BuiltIn) return;
        if (PresetLibrary.DeleteCustomPreset(preset))
        {
            // Every device whose overlay came from the deleted preset loses that overlay and its
            // persisted choice. This stops a later refresh from reattaching it.
            foreach (var dev in Devices.Where(x => x.PresetOverlay?.PresetId.Equals(preset.Id, StringComparison.OrdinalIgnoreCase) == true))
            {
                dev.PresetOverlay = null;
                PersistActivePreset(dev.Id, null);
            }
            ReloadPresets();
            ShowToast($"Deleted custom preset \"{preset.Name}\"");
        }
        else ShowToast("Could not delete custom preset", true);
    }

    private void CheckHotplug()
    {
        // Enumerating endpoints can be slow, so it runs on the thread pool. Only an actual change
        // in the id set schedules a full RefreshAll on the dispatcher.
        _ = Task.Run(() =>
        {
            var eps = _backend.DiscoverAllEndpoints();
            var ids = new HashSet<string>(eps.Select(e => e.Id), StringComparer.OrdinalIgnoreCase);
            if (!ids.SetEquals(_lastEndpointIds))
            {
                _dispatcher.BeginInvoke(RefreshAll);
            }
        });
    }

    public void RefreshAll()
    {
        ReloadConfigs();
        // The current models are snapshotted on the dispatcher before the background work starts.
        // The loader therefore reads a fixed copy while the UI keeps using Devices.
        var prevById = Devices.ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);
        _ = Task.Run(() => RefreshAllCore(prevById));
    }

    private void RefreshAllCore(Dictionary<string, DeviceModel> prevById)
    {
        // Without a license, the device list is cleared and no endpoint is probed.
        if (!LicenseManager.Shared.IsAuthorized)
        {
            _dispatcher.BeginInvoke(() =>
            {
                Devices = new List<DeviceModel>();
                NotifyStateChanged();
            });
            return;
        }

        // Endpoints whose VID/PID the license does not allow are dropped here, so they never
        // appear in Devices or in _endpointsById.
        var eps = _backend.DiscoverAllEndpoints().Where(ep => LicenseManager.Shared.IsDeviceAllowed((ushort)ep.Vid, (ushort)ep.Pid)).ToList();
        var loaded = new List<DeviceModel>();
        var epMap = new Dictionary<string, RawHidEndpointInfo>(StringComparer.OrdinalIgnoreCase);

        foreach (var ep in eps)
        {
            epMap[ep.Id] = ep;
            var dev = RawHidProtocol.ProbeAndLoad(_backend, ep);
            if (dev != null)
            {
                // A device already known by id keeps its layer, clamped to the new layer count.
                // For example, layer 3 becomes 1 on a 2-layer device. It also keeps its overlay.
                if (prevById.TryGetValue(dev.Id, out var prevSnap))
                {
                    dev.ActiveLayer = Math.Min(prevSnap.ActiveLayer, Math.Max(0, dev.LayerCount - 1));
                    dev.PresetOverlay = prevSnap.PresetOverlay;
                    // Staged edits replace what was just read from the device, so a refresh never
                    // discards unsaved changes.
                    if (prevSnap.Dirty)
                    {
                        dev.Keymap = prevSnap.Keymap;
                        dev.EncoderMap = prevSnap.EncoderMap;
                        dev.TapDances = prevSnap.TapDances;
                        dev.ProtectedLayerCells = prevSnap.ProtectedLayerCells;
                        dev.Dirty = true;
                    }
                }
                else if (_activePresetIdByDevice.TryGetValue(dev.Id, out var savedPid))
                {
                    var saved = AvailablePresets.FirstOrDefault(p => p.Id.Equals(savedPid, StringComparison.OrdinalIgnoreCase));
                    if (saved != null) dev.PresetOverlay = PresetLibrary.BuildOverlay(saved, dev.Proto.IsVialLegacyMouse);
                }
                loaded.Add(dev);
            }
            else if (prevById.TryGetValue(ep.Id, out var prev))
            {
                prev.Connected = true;
                prev.LiveRead = false;
                loaded.Add(prev);
            }
        }

        foreach (var prev in prevById.Values)
        {
            // A dirty device that no longer loads is kept and marked disconnected, so unsaved
            // edits survive an unplug. Clean devices that vanish are dropped.
            if (!loaded.Any(d => d.Id == prev.Id) && prev.Dirty)
            {
                prev.Connected = false;
                prev.LiveRead = false;
                loaded.Add(prev);
            }
        }

        var timeText = DateTime.Now.ToShortTimeString();
        var ids = new HashSet<string>(eps.Select(e => e.Id), StringComparer.OrdinalIgnoreCase);
        _dispatcher.BeginInvoke(() =>
        {
            // An edit staged while this refresh ran is missing from loaded, so a new refresh, which
            // carries it over, takes this one's place.
            if (prevById.Values.Any(p => p.Dirty && !loaded.Any(d => d.Id == p.Id && d.Dirty))) { RefreshAll(); return; }
            // Everything below runs on the dispatcher and replaces whole collections, so UI code
            // never sees a half-built device list.
            _endpointsById.Clear();
            foreach (var kvp in epMap) _endpointsById[kvp.Key] = kvp.Value;
            Devices = loaded;
            // The selection is kept if its device is still present. Otherwise it moves to the
            // first device, or to null when none remain.
            if (SelectedDeviceId == null || !loaded.Any(d => d.Id == SelectedDeviceId))
                SelectedDeviceId = loaded.FirstOrDefault()?.Id;
            // Updating this set lets CheckHotplug compare future enumerations against what was
            // actually loaded.
            _lastEndpointIds = ids;
            LastRefreshText = timeText;
            // The watcher is told which devices to listen to, so live keycodes map to the current
            // models.
            _watcher.UpdateWatchedDevices(loaded);
            NotifyStateChanged();
        });
    }

    private void HandleLiveKeycode(string deviceId, ushort qmk)
    {
        var dev = Devices.FirstOrDefault(d => d.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
        if (dev == null) return;

        // Any live keypress makes its device the selected one.
        if (!string.Equals(SelectedDeviceId, dev.Id, StringComparison.OrdinalIgnoreCase))
            SelectedDeviceId = dev.Id;

        // A keycode bound to a focus app brings that app forward. The slot search below still runs
        // afterwards.
        if (FocusMap.TryGetValue(qmk, out var fb)) FocusWindowsApp(fb.Path);

        // Layers are searched as: the current layer first, then its pair given by flipping the
        // lowest bit, then all the others in ascending order. For example, on layer 2 of 4 the
        // order is 2, 3, 0, 1, and on layer 3 it is 3, 2, 0, 1.
        var cur = dev.ActiveLayer;
        var flip = cur ^ 1;
        var preferred = new List<int>();
        if (cur >= 0 && cur < dev.LayerCount) preferred.Add(cur);
        if (flip >= 0 && flip < dev.LayerCount && flip != cur) preferred.Add(flip);
        for (var i = 0; i < dev.LayerCount; i++)
            if (!preferred.Contains(i)) preferred.Add(i);

        // The first match wins. Within a layer, keys come first, along with any tap dance a key
        // triggers, then each encoder's counter-clockwise, clockwise and click codes. A keycode
        // that matches nothing changes no layer and flashes nothing.
        foreach (var layer in preferred)
        {
            foreach (var pk in dev.Keys.Where(k => !k.Decal))
            {
                var kc = dev.GetKeycode(layer, pk.Row, pk.Col);
                if (KeycodeCatalog.CodesEquivalent(kc, qmk))
                {
                    dev.ActiveLayer = layer;
                    // Flash targets are strings the UI compares against: k-row-col for keys,
                    // e-index-ccw/cw/click for encoders, and td-index-slot for tap dances.
                    Flash(dev, $"k-{pk.Row}-{pk.Col}");
                    return;
                }
                if (MatchTapDance(dev, layer, kc, qmk)) return;
            }
            for (var ei = 0; ei < dev.Encoders.Count; ei++)
            {
                var enc = dev.Encoders[ei];
                if (KeycodeCatalog.CodesEquivalent(dev.GetEncoderKeycode(layer, ei, false), qmk))
                {
                    dev.ActiveLayer = layer;
                    Flash(dev, $"e-{ei}-ccw");
                    return;
                }
                if (KeycodeCatalog.CodesEquivalent(dev.GetEncoderKeycode(layer, ei, true), qmk))
                {
                    dev.ActiveLayer = layer;
                    Flash(dev, $"e-{ei}-cw");
                    return;
                }
                if (enc.ClickRow is int cr && enc.ClickCol is int cc)
                {
                    var ck = dev.GetKeycode(layer, cr, cc);
                    if (KeycodeCatalog.CodesEquivalent(ck, qmk)) { dev.ActiveLayer = layer; Flash(dev, $"e-{ei}-click"); return; }
                    if (MatchTapDance(dev, layer, ck, qmk)) return;
                }
            }
        }
    }

    private bool MatchTapDance(DeviceModel dev, int layer, ushort kc, ushort qmk)
    {
        // Codes with high byte 0x56 carry a tap-dance index in the low byte, for example 0x5603 is
        // index 3, as KeycodeCatalog writes TD(n). An index outside TapDances is no match.
        if ((kc & 0xFF00) != 0x5600) return false;
        var index = kc & 0xFF;
        if (index < 0 || index >= dev.TapDances.Count) return false;
        var td = dev.TapDances[index];
        // The slots are tried in the same order and numbering that DecodeTapDance uses, so the
        // flashed slot lines up with the decoded one.
        if (KeycodeCatalog.CodesEquivalent(td.OnTap, qmk)) { dev.ActiveLayer = layer; Flash(dev, $"td-{index}-0"); return true; }
        if (KeycodeCatalog.CodesEquivalent(td.OnHold, qmk)) { dev.ActiveLayer = layer; Flash(dev, $"td-{index}-1"); return true; }
        if (KeycodeCatalog.CodesEquivalent(td.OnDoubleTap, qmk)) { dev.ActiveLayer = layer; Flash(dev, $"td-{index}-2"); return true; }
        if (KeycodeCatalog.CodesEquivalent(td.OnTapHold, qmk)) { dev.ActiveLayer = layer; Flash(dev, $"td-{index}-3"); return true; }
        return false;
    }

    /// <summary>
    /// Highlights a slot for 450 ms. The highlight is cleared only if no newer flash has replaced
    /// it, so quick successive presses each show in full.
    /// </summary>
    private void Flash(DeviceModel dev, string target)
    {
        dev.FlashTarget = target;
        NotifyStateChanged();
        Task.Delay(450).ContinueWith(_ =>
            _dispatcher.BeginInvoke(() =>
            {
                if (dev.FlashTarget == target) { dev.FlashTarget = null; NotifyStateChanged(); }
            }));
    }

    /// <summary>
    /// Returns 0 for an unknown device or an out-of-range tap dance. This mirrors how
    /// DecodeTapDance treats a bad index.
    /// </summary>
    public ushort GetCurrentCode(EditingTarget target)
    {
        var dev = Devices.FirstOrDefault(d => d.Id == target.DeviceId);
        if (dev == null) return 0;
        return target.Kind switch
        {
            EditingTargetKind.Key => dev.GetKeycode(target.Layer, target.RowOrIndex, target.ColOrSlot),
            EditingTargetKind.Encoder => dev.GetEncoderKeycode(target.Layer, target.RowOrIndex, target.IsCw),
            EditingTargetKind.TapDance when target.RowOrIndex >= 0 && target.RowOrIndex < dev.TapDances.Count =>
                target.ColOrSlot switch
                {
                    0 => dev.TapDances[target.RowOrIndex].OnTap,
                    1 => dev.TapDances[target.RowOrIndex].OnHold,
                    2 => dev.TapDances[target.RowOrIndex].OnDoubleTap,
                    _ => dev.TapDances[target.RowOrIndex].OnTapHold,
                },
            _ => (ushort)0
        };
    }

    public void StageKeycode(EditingTarget target, ushort code, string? customLabel = null)
    {
        var dev = Devices.FirstOrDefault(d => d.Id == target.DeviceId);
        if (dev == null) return;
        // A null label leaves existing labels untouched. A label that is empty after trimming
        // removes the slot's custom label. Anything else stores the label together with the code
        // it describes.
        var label = customLabel?.Trim();

        switch (target.Kind)
        {
            case EditingTargetKind.Key:
                dev.SetKeycode(target.Layer, target.RowOrIndex, target.ColOrSlot, code);
                if (label != null)
                {
                    // A "Custom" overlay is created on demand, so a device with no preset can
                    // still carry edited labels.
                    dev.PresetOverlay ??= new PresetLabelOverlay { PresetName = "Custom", AppName = "Custom", Os = "windows", BuiltIn = false };
                    // Key labels are keyed as layer,row,col. For example, layer 1, row 0, col 2
                    // gives "1,0,2".
                    var pk = $"{target.Layer},{target.RowOrIndex},{target.ColOrSlot}";
                    if (label.Length == 0) dev.PresetOverlay.KeyLabels.Remove(pk);
                    else dev.PresetOverlay.KeyLabels[pk] = new PresetSlotLabel(code, label);
                }
                break;
            case EditingTargetKind.Encoder:
                dev.SetEncoderKeycode(target.Layer, target.RowOrIndex, target.IsCw, code);
                if (label != null)
                {
                    dev.PresetOverlay ??= new PresetLabelOverlay { PresetName = "Custom", AppName = "Custom", Os = "windows", BuiltIn = false };
                    // Encoder labels are keyed as layer,index,direction, where the direction is 1
                    // for clockwise and 0 for counter-clockwise.
                    var ek = $"{target.Layer},{target.RowOrIndex},{(target.IsCw ? 1 : 0)}";
                    if (label.Length == 0) dev.PresetOverlay.EncoderLabels.Remove(ek);
                    else dev.PresetOverlay.EncoderLabels[ek] = new PresetSlotLabel(code, label);
                }
                break;
            case EditingTargetKind.TapDance:
                if (target.RowOrIndex >= 0 && target.RowOrIndex < dev.TapDances.Count)
                {
                    var td = dev.TapDances[target.RowOrIndex];
                    switch (target.ColOrSlot)
                    {
                        case 0: td.OnTap = code; break;
                        case 1: td.OnHold = code; break;
                        case 2: td.OnDoubleTap = code; break;
                        default: td.OnTapHold = code; break;
                    }
                    if (label != null)
                    {
                        dev.PresetOverlay ??= new PresetLabelOverlay { PresetName = "Custom", AppName = "Custom", Os = "windows", BuiltIn = false };
                        // Tap-dance labels have no layer in their key, because tap dances belong
                        // to the device rather than to a layer.
                        var tk = $"{target.RowOrIndex},{target.ColOrSlot}";
                        if (label.Length == 0) dev.PresetOverlay.TapDanceLabels.Remove(tk);
                        else dev.PresetOverlay.TapDanceLabels[tk] = new PresetSlotLabel(code, label);
                    }
                }
                break;
        }
        // Dirty makes RefreshAll keep the staged maps instead of rereading them from the device,
        // until Apply or Revert clears it.
        dev.Dirty = true;
        NotifyStateChanged();
    }

    public void ApplyToDevice(string deviceId)
    {
        var dev = Devices.FirstOrDefault(d => d.Id == deviceId);
        if (dev == null) return;
        var ep = _endpointsById.GetValueOrDefault(deviceId)
                 ?? new RawHidEndpointInfo(dev.Vid, dev.Pid, dev.Manufacturer, dev.Product, dev.Serial, "");
        // While this holds the device id, the UI can show that device as busy. It is reset on the
        // dispatcher whatever the outcome.
        IsApplyingDeviceId = deviceId;
        NotifyStateChanged();

        _ = Task.Run(() =>
        {
            // The device write runs on the thread pool with the model as it was staged.
            var (ok, writes, err) = RawHidProtocol.ApplyDeviceMappings(_backend, dev, ep);
            _dispatcher.BeginInvoke(() =>
            {
                IsApplyingDeviceId = null;
                if (ok)
                {
                    // Dirty is cleared before RefreshAll, so the refresh reads the newly written
                    // mapping back from the device instead of carrying the staged copy over.
                    dev.Dirty = false;
                    ShowToast($"Applied {writes} mappings to {dev.DisplayName}");
                    RefreshAll();
                }
                else ShowToast(err ?? "Apply failed", true);
            });
        });
    }

    public void RevertDevice(string deviceId)
    {
        var dev = Devices.FirstOrDefault(d => d.Id == deviceId);
        // With Dirty cleared, the following refresh discards the staged maps and reloads what is
        // stored on the device.
        if (dev != null) dev.Dirty = false;
        RefreshAll();
        ShowToast("Reverted unsaved edits from hardware");
    }

    public void UpdateRgb(string deviceId, byte? brightness = null, byte? effect = null, byte? hue = null, byte? sat = null)
    {
        var dev = Devices.FirstOrDefault(d => d.Id == deviceId);
        if (dev == null) return;
        // A clone is edited so that the delayed writes scheduled below each keep their own
        // snapshot, unaffected by later changes.
        var next = dev.Rgb.Clone();
        if (brightness.HasValue) next.Brightness = brightness.Value;
        // Any non-zero effect is remembered as LastOnEffect, so ToggleRgb can restore it after
        // switching off with effect 0.
        if (effect.HasValue) { next.Effect = effect.Value; if (effect.Value != 0) next.LastOnEffect = effect.Value; }
        if (hue.HasValue) next.Hue = hue.Value;
        if (sat.HasValue) next.Sat = sat.Value;
        dev.Rgb = next;
        NotifyStateChanged();

        var ep = _endpointsById.GetValueOrDefault(deviceId)
                 ?? new RawHidEndpointInfo(dev.Vid, dev.Pid, dev.Manufacturer, dev.Product, dev.Serial, "");

        if (_rgbWriteCts.TryGetValue(deviceId, out var wcts)) wcts.Cancel();
        var wctsNew = new CancellationTokenSource();
        _rgbWriteCts[deviceId] = wctsNew;
        // A write that is not saved follows 40 ms after the last change. During a slider drag, a
        // new change cancels the pending write, and the cancelled delay shows up as IsCanceled, so
        // nothing is sent.
        _ = Task.Delay(40, wctsNew.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled) RawHidProtocol.WriteRgb(_backend, ep, next, save: false);
        }, TaskScheduler.Default);

        if (_rgbSaveCts.TryGetValue(deviceId, out var scts)) scts.Cancel();
        var sctsNew = new CancellationTokenSource();
        _rgbSaveCts[deviceId] = sctsNew;
        // The saving write waits 500 ms after the last change. A burst of changes therefore ends
        // in a single save.
        _ = Task.Delay(500, sctsNew.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled) RawHidProtocol.WriteRgb(_backend, ep, next, save: true);
        }, TaskScheduler.Default);
    }

    public void ToggleRgb(string deviceId)
    {
        var dev = Devices.FirstOrDefault(d => d.Id == deviceId);
        if (dev == null) return;
        // Turning the lights on restores the previous brightness and effect, or defaults. For
        // example, brightness 0 and LastOnEffect 0 give brightness 180 with effect 1.
        if (dev.Rgb.IsOn)
            UpdateRgb(deviceId, effect: 0);
        else
            UpdateRgb(deviceId,
                brightness: dev.Rgb.Brightness > 0 ? dev.Rgb.Brightness : (byte)180,
                effect: dev.Rgb.LastOnEffect != 0 ? dev.Rgb.LastOnEffect : (byte)1);
    }

    public void BindFocusApp(ushort keycode, string exePath)
    {
        // The low byte is the basic key, and bits 8 to 11 are the modifiers: 0x01 ctrl, 0x02
        // shift, 0x04 alt, 0x08 win. For example, 0x0304 gives key byte 0x04 with ctrl and shift.
        // Codes outside BasicNames are ignored.
        var codeByte = (byte)(keycode & 0xFF);
        var modByte = (byte)((keycode >> 8) & 0x0F);
        if (!KeycodeCatalog.BasicNames.TryGetValue(codeByte, out var keyName)) return;

        var mods = new List<string>();
        if ((modByte & 0x01) != 0) mods.Add("ctrl");
        if ((modByte & 0x02) != 0) mods.Add("shift");
        if ((modByte & 0x04) != 0) mods.Add("alt");
        if ((modByte & 0x08) != 0) mods.Add("win");

        var hotkeys = new List<Dictionary<string, object>>();
        if (File.Exists(KeycodeCatalog.FocusConfigPath))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(KeycodeCatalog.FocusConfigPath));
                if (doc.RootElement.TryGetProperty("hotkeys", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var h in arr.EnumerateArray())
                    {
                        var key = h.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
                        var app = h.TryGetProperty("app", out var a) ? a.GetString() ?? "" : "";
                        var hmods = h.TryGetProperty("mods", out var m) && m.ValueKind == JsonValueKind.Array
                            ? m.EnumerateArray().Select(x => (x.GetString() ?? "").ToLowerInvariant()).ToList()
                            : new List<string>();
                        // Existing entries are copied over except the one with the same key
                        // (case-insensitive) and the same modifier set, so the new binding
                        // replaces it instead of duplicating it.
                        if (!key.Equals(keyName, StringComparison.OrdinalIgnoreCase) || !hmods.ToHashSet().SetEquals(mods))
                            hotkeys.Add(new Dictionary<string, object> { ["key"] = key, ["mods"] = hmods, ["app"] = app });
                    }
                }
            }
            catch
            {
                // A config that cannot be read is left as it is rather than overwritten.
                ShowToast("Could not read Focus config", true);
                return;
            }
        }
        hotkeys.Add(new Dictionary<string, object>
        {
            ["key"] = keyName.ToLowerInvariant(),
            ["mods"] = mods,
            ["app"] = exePath
        });

        Directory.CreateDirectory(Path.GetDirectoryName(KeycodeCatalog.FocusConfigPath)!);
        var json = JsonSerializer.Serialize(new Dictionary<string, object> { ["hotkeys"] = hotkeys },
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(KeycodeCatalog.FocusConfigPath, json);
        // Reloading rebuilds FocusMap from the file just written, so the binding takes effect
        // immediately.
        ReloadConfigs();
        ShowToast("Bound " + Path.GetFileNameWithoutExtension(exePath) + " to Focus config");
    }

    /// <summary>
    /// Shows a message for 3.2 seconds. The hide step clears it only if the same text is still
    /// showing, so a newer toast is not hidden by an older timer.
    /// </summary>
    public void ShowToast(string message, bool isError = false)
    {
        ToastMessage = message;
        ToastIsError = isError;
        NotifyStateChanged();
        Task.Delay(TimeSpan.FromSeconds(3.2)).ContinueWith(_ => _dispatcher.BeginInvoke(() =>
        {
            if (ToastMessage == message) { ToastMessage = null; NotifyStateChanged(); }
        }));
    }

    public static void FocusWindowsApp(string exePath)
    {
        try
        {
            var fileName = Path.GetFileNameWithoutExtension(exePath);
            // A running process whose name matches the executable's file name is brought forward,
            // but only if it has a main window. Otherwise the executable is launched if it exists.
            // All errors are swallowed.
            var p = Process.GetProcessesByName(fileName)
                .FirstOrDefault(x => x.MainWindowHandle != IntPtr.Zero);
            if (p != null)
            {
                NativeMethods.ShowWindow(p.MainWindowHandle, 9);
                NativeMethods.SetForegroundWindow(p.MainWindowHandle);
            }
            else if (File.Exists(exePath))
            {
                Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
            }
        }
        catch { /* ignore */ }
    }

    public void NotifyStateChanged() => StateChanged?.Invoke();

    public void Dispose()
    {
        // Stops polling and watching so that no further ticks or device events reach this object.
        _pollTimer.Stop();
        _watcher.Dispose();
    }
}
