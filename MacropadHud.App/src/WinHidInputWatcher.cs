/*
 * Watches input from specific devices through a hidden native window. It registers raw input for
 * keyboard, mouse and consumer-control collections, plus a global toggle hotkey. Each WM_INPUT
 * message is tied to a "VID:PID" id read from the device path, dropped unless that id is in the
 * watched set, and translated into a 16-bit keycode raised through DeviceKeycodeReceived. Keyboard
 * keys wait 15 ms so modifiers can be folded into the high byte, while media keys, consumer
 * reports and wheel moves are reported at once. UpdateWatchedDevices must be called before any
 * event fires, because the watched set starts empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using MacropadHud.Core;

namespace MacropadHud.App;

public sealed partial class WinHidInputWatcher : NativeWindow, IDisposable
{
    private const int HOTKEY_TOGGLE_ID = 0x4D48; // Unique ID for toggle (Hyper+/)

    /// <summary>
    /// Arguments are the device id (uppercase "VVVV:PPPP") and the translated keycode.
    /// </summary>
    public event Action<string, ushort>? DeviceKeycodeReceived;
    public event Action? ToggleHudHotkeyPressed;
    public bool IsActive { get; private set; }
    
    private readonly HashSet<string> _watchedIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per device, this flag selects which pair of wheel keycodes is reported.
    /// </summary>
    private readonly Dictionary<string, bool> _legacyMouseByDevice = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caches the resolved id, or null, per raw-input handle, so the device name is queried once
    /// per handle.
    /// </summary>
    private readonly Dictionary<IntPtr, string?> _handleToDeviceId = new();
    
    /// <summary>
    /// Modifier bits currently held on each device: 0x01 Ctrl, 0x02 Shift, 0x04 Alt, 0x08 Win.
    /// </summary>
    private readonly Dictionary<string, byte> _activeMods = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Modifier bits pressed since the last emitted key. They are cleared only when a key is
    /// reported, so a modifier tapped just before a key still applies to it.
    /// </summary>
    private readonly Dictionary<string, byte> _pendingMods = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// At most one delayed key per device. A newer key cancels the older one.
    /// </summary>
    private readonly Dictionary<string, System.Threading.CancellationTokenSource> _pendingKeys = new(StringComparer.OrdinalIgnoreCase);

    public WinHidInputWatcher()
    {
        // A window handle must exist first, because raw input registration and the hotkey both
        // target it.
        CreateHandle(new CreateParams());
        RegisterDevices();

        // Registers Ctrl+Alt+Shift+Win with VK_OEM_2, using MOD_NOREPEAT so holding the keys
        // raises one toggle.
        NativeMethods.RegisterHotKey(Handle, HOTKEY_TOGGLE_ID, NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT | NativeMethods.MOD_SHIFT | NativeMethods.MOD_WIN | NativeMethods.MOD_NOREPEAT, NativeMethods.VK_OEM_2);
    }

    private void RegisterDevices()
    {
        var rid = new NativeMethods.RAWINPUTDEVICE[]
        {
            new()
            {
                // RIDEV_INPUTSINK delivers input even while this window is not in the foreground.
                usUsagePage = NativeMethods.HID_USAGE_PAGE_GENERIC,
                usUsage = NativeMethods.HID_USAGE_GENERIC_KEYBOARD,
                dwFlags = NativeMethods.RIDEV_INPUTSINK,
                hwndTarget = Handle,
            },
            new()
            {
                usUsagePage = NativeMethods.HID_USAGE_PAGE_GENERIC,
                usUsage = NativeMethods.HID_USAGE_GENERIC_MOUSE,
                dwFlags = NativeMethods.RIDEV_INPUTSINK,
                hwndTarget = Handle,
            },
            new()
            {
                usUsagePage = NativeMethods.HID_USAGE_PAGE_CONSUMER,
                usUsage = NativeMethods.HID_USAGE_CONSUMER_CONTROL,
                dwFlags = NativeMethods.RIDEV_INPUTSINK,
                hwndTarget = Handle,
            },
        };
        // IsActive reflects only whether this registration call succeeded.
        IsActive = NativeMethods.RegisterRawInputDevices(rid, (uint)rid.Length, (uint)Marshal.SizeOf<NativeMethods.RAWINPUTDEVICE>());
    }

    public void UpdateWatchedDevices(IEnumerable<DeviceModel> devices)
    {
        // Replaces the watched set rather than merging it, so devices left out of the new list
        // stop producing events.
        _watchedIds.Clear();
        _legacyMouseByDevice.Clear();
        foreach (var d in devices)
        {
            _watchedIds.Add(d.Id);
            _legacyMouseByDevice[d.Id] = d.Proto.IsVialLegacyMouse;
        }
    }

    protected override void WndProc(ref Message m)
    {
        // A hotkey message returns without reaching the base handler. WM_INPUT is processed and
        // then still passed on to the base handler.
        if (m.Msg == NativeMethods.WM_HOTKEY && m.WParam.ToInt32() == HOTKEY_TOGGLE_ID)
        {
            ToggleHudHotkeyPressed?.Invoke();
            return;
        }

        if (m.Msg == NativeMethods.WM_INPUT)
        {
            ProcessRawInput(m.LParam);
        }
        base.WndProc(ref m);
    }

    private void ProcessRawInput(IntPtr hRawInput)
    {
        uint dwSize = 0;
        uint headerSize = (uint)Marshal.SizeOf<NativeMethods.RAWINPUTHEADER>();
        // The first call, with no buffer, only reports the required size. A nonzero return or a
        // zero size means there is nothing to read.
        if (NativeMethods.GetRawInputData(hRawInput, NativeMethods.RID_INPUT, IntPtr.Zero, ref dwSize, headerSize) != 0 || dwSize == 0)
            return;

        IntPtr buffer = Marshal.AllocHGlobal((int)dwSize);
        try
        {
            // The second call must fill exactly the size reported earlier, otherwise the packet is
            // dropped.
            if (NativeMethods.GetRawInputData(hRawInput, NativeMethods.RID_INPUT, buffer, ref dwSize, headerSize) != dwSize)
                return;

            var header = Marshal.PtrToStructure<NativeMethods.RAWINPUTHEADER>(buffer);
            var devId = ResolveDeviceId(header.hDevice);
            // Input from unresolvable or unwatched devices is ignored before any decoding.
            if (devId == null || !_watchedIds.Contains(devId)) return;

            // The device-specific payload starts right after the header.
            IntPtr payloadPtr = IntPtr.Add(buffer, (int)headerSize);
            if (header.dwType == NativeMethods.RIM_TYPEKEYBOARD)
            {
                var kb = Marshal.PtrToStructure<NativeMethods.RAWKEYBOARD>(payloadPtr);
                // A key-up is flagged by RI_KEY_BREAK, so a clear bit means key-down.
                bool isDown = (kb.Flags & NativeMethods.RI_KEY_BREAK) == 0;
                HandleKeyboardEvent(devId, kb.VKey, isDown);
            }
            else if (header.dwType == NativeMethods.RIM_TYPEMOUSE)
            {
                var mouse = Marshal.PtrToStructure<NativeMethods.RAWMOUSE>(payloadPtr);
                // Only wheel movement with a nonzero delta is reported. Buttons and plain motion
                // are ignored.
                if ((mouse.usButtonFlags & NativeMethods.RI_MOUSE_WHEEL) != 0 && mouse.usButtonData != 0)
                {
                    var isLegacy = _legacyMouseByDevice.GetValueOrDefault(devId, false);
                    // A positive delta gives 0xF9 for legacy devices or 0xD9 otherwise. A negative
                    // delta gives 0xFA or 0xDA.
                    ushort keycode = mouse.usButtonData > 0 ? (isLegacy ? (ushort)0xF9 : (ushort)0xD9) : (isLegacy ? (ushort)0xFA : (ushort)0xDA);
                    DeviceKeycodeReceived?.Invoke(devId, keycode);
                }
            }
            else if (header.dwType == NativeMethods.RIM_TYPEHID)
            {
                var hid = Marshal.PtrToStructure<NativeMethods.RAWHID>(payloadPtr);
                int structSize = Marshal.SizeOf<NativeMethods.RAWHID>();
                // Requires a report of at least 2 bytes and checks that header, RAWHID and report
                // together fit in the bytes read. Only the first report is copied.
                if (hid.dwSizeHid >= 2 && hid.dwCount >= 1 && (ulong)headerSize + (ulong)structSize + (ulong)hid.dwSizeHid <= (ulong)dwSize)
                {
                    var raw = new byte[(int)hid.dwSizeHid];
                    Marshal.Copy(IntPtr.Add(payloadPtr, structSize), raw, 0, raw.Length);
                    HandleConsumerReport(devId, raw);
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private void HandleKeyboardEvent(string devId, ushort vkey, bool isDown)
    {
        // Modifier keys update the per-device masks and are never reported on their own.
        byte? modBit = vkey switch
        {
            NativeMethods.VK_CONTROL or NativeMethods.VK_LCONTROL or NativeMethods.VK_RCONTROL => 0x01,
            NativeMethods.VK_SHIFT or NativeMethods.VK_LSHIFT or NativeMethods.VK_RSHIFT => 0x02,
            NativeMethods.VK_MENU or NativeMethods.VK_LMENU or NativeMethods.VK_RMENU => 0x04,
            NativeMethods.VK_LWIN or NativeMethods.VK_RWIN => 0x08,
            _ => null
        };

        if (modBit.HasValue)
        {
            var current = _activeMods.GetValueOrDefault(devId, (byte)0);
            if (isDown)
            {
                current |= modBit.Value;
                _pendingMods[devId] = (byte)(_pendingMods.GetValueOrDefault(devId, (byte)0) | modBit.Value);
            }
            else
            {
                // Release clears the bit only in the active mask. The pending bit stays until the
                // next key is emitted.
                current &= (byte)~modBit.Value;
            }
            _activeMods[devId] = current;
            return;
        }

        // Apart from modifiers, only key-down events produce keycodes.
        if (!isDown) return;

        // These media keys map to the same codes that HandleConsumerReport produces, and they skip
        // the delay.
        ushort? mediaCode = vkey switch
        {
            NativeMethods.VK_VOLUME_MUTE => 0xA8,
            NativeMethods.VK_VOLUME_UP   => 0xA9,
            NativeMethods.VK_VOLUME_DOWN => 0xAA,
            NativeMethods.VK_MEDIA_NEXT  => 0xAB,
            NativeMethods.VK_MEDIA_PREV  => 0xAC,
            NativeMethods.VK_MEDIA_PLAY_PAUSE => 0xAE,
            _ => null
        };

        if (mediaCode.HasValue)
        {
            DeviceKeycodeReceived?.Invoke(devId, mediaCode.Value);
            return;
        }

        // Keys with no HID usage mapping are dropped.
        var hidUsage = VKeyToHidUsage(vkey);
        if (!hidUsage.HasValue) return;

        // Snapshot at key-down, including modifiers held system-wide, so a modifier released
        // during the wait still counts.
        byte immediateMods = (byte)(_activeMods.GetValueOrDefault(devId, (byte)0) |
                                    _pendingMods.GetValueOrDefault(devId, (byte)0) |
                                    SystemModBits());
        if (_pendingKeys.TryGetValue(devId, out var existingCts)) existingCts.Cancel();

        var cts = new System.Threading.CancellationTokenSource();
        _pendingKeys[devId] = cts;

        var capturedUsage = hidUsage.Value;
        // The 15 ms wait lets modifiers that arrive just after the key be included. The
        // continuation runs on this window's UI thread, the only thread that touches the modifier
        // maps.
        System.Threading.Tasks.Task.Delay(15, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            // Combines the snapshot with anything pressed during the wait.
            byte mods = (byte)(immediateMods |
                               _activeMods.GetValueOrDefault(devId, (byte)0) |
                               _pendingMods.GetValueOrDefault(devId, (byte)0) |
                               SystemModBits());
            _pendingMods[devId] = 0;
            // Modifiers go in the high byte and the HID usage in the low byte. For example,
            // Ctrl+Shift (0x03) with usage 0x06 packs to 0x0306.
            ushort packedKeycode = (ushort)((mods << 8) | capturedUsage);
            DeviceKeycodeReceived?.Invoke(devId, packedKeycode);
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void HandleConsumerReport(string devId, byte[] raw)
    {
        // With 3 or more bytes, byte 0 is skipped and bytes 1–2 are read little-endian. So {0x01,
        // 0xE9, 0x00} gives 0x00E9, which becomes 0xA9. Shorter reports use bytes 0–1.
        ushort code = raw.Length >= 3 ? (ushort)(raw[1] | (raw[2] << 8)) : (ushort)(raw[0] | (raw[1] << 8));
        ushort? mediaCode = code switch
        {
            0xE2 => 0xA8,
            0xE9 => 0xA9,
            0xEA => 0xAA,
            0xB5 => 0xAB,
            0xB6 => 0xAC,
            0xCD => 0xAE,
            _ => null
        };
        if (mediaCode.HasValue) DeviceKeycodeReceived?.Invoke(devId, mediaCode.Value);
    }

    /// <summary>
    /// Reads the live state of the system modifier keys, using the same bit layout as the
    /// per-device masks.
    /// </summary>
    private static byte SystemModBits()
    {
        byte mods = 0;
        if ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_CONTROL) & 0x8000) != 0) mods |= 0x01;
        if ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_SHIFT) & 0x8000) != 0) mods |= 0x02;
        if ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_MENU) & 0x8000) != 0) mods |= 0x04;
        if ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_LWIN) & 0x8000) != 0 || (NativeMethods.GetAsyncKeyState(NativeMethods.VK_RWIN) & 0x8000) != 0) mods |= 0x08;
        return mods;
    }

    private string? ResolveDeviceId(IntPtr hDevice)
    {
        if (hDevice == IntPtr.Zero) return null;
        // Null results are cached too, so a device whose path has no VID/PID is not queried again.
        if (_handleToDeviceId.TryGetValue(hDevice, out var cached)) return cached;

        uint nameSize = 0;
        NativeMethods.GetRawInputDeviceInfo(hDevice, NativeMethods.RIDI_DEVICENAME, IntPtr.Zero, ref nameSize);
        // nameSize is a count of UTF-16 characters, hence the doubled byte allocation below.
        if (nameSize == 0) return null;

        IntPtr buffer = Marshal.AllocHGlobal((int)nameSize * 2);
        try
        {
            if (NativeMethods.GetRawInputDeviceInfo(hDevice, NativeMethods.RIDI_DEVICENAME, buffer, ref nameSize) == uint.MaxValue)
                return null;

            string path = Marshal.PtrToStringUni(buffer) ?? "";
            var match = VidPidRegex().Match(path);
            // Produces an uppercase "VID:PID" key. A path containing "VID_1a2b&PID_3c4d" yields
            // "1A2B:3C4D".
            string? key = match.Success ? $"{match.Groups[1].Value.ToUpperInvariant()}:{match.Groups[2].Value.ToUpperInvariant()}" : null;
            _handleToDeviceId[hDevice] = key;
            return key;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [GeneratedRegex(@"VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})", RegexOptions.Compiled | RegexOptions.IgnoreCase)]
    private static partial Regex VidPidRegex();

    /// <summary>
    /// Maps a virtual-key code to a HID keyboard usage by range arithmetic or a direct table. For
    /// example, vk 0x43 gives 0x04 + 2 = 0x06, and vk 0x72 gives 0x3A + 2 = 0x3C. Unlisted codes
    /// give null.
    /// </summary>
    private static byte? VKeyToHidUsage(ushort vk) => vk switch
    {
        >= 0x41 and <= 0x5A => (byte)(0x04 + (vk - 0x41)),
        >= 0x31 and <= 0x39 => (byte)(0x1E + (vk - 0x31)),
        0x30 => 0x27,
        0x0D => 0x28, 0x1B => 0x29, 0x08 => 0x2A, 0x09 => 0x2B, 0x20 => 0x2C,
        0xBD => 0x2D, 0xBB => 0x2E, 0xDB => 0x2F, 0xDD => 0x30, 0xDC => 0x31,
        0xBA => 0x33, 0xDE => 0x34, 0xC0 => 0x35, 0xBC => 0x36, 0xBE => 0x37, 0xBF => 0x38,
        0x14 => 0x39,
        >= 0x70 and <= 0x7B => (byte)(0x3A + (vk - 0x70)),
        >= 0x7C and <= 0x87 => (byte)(0x68 + (vk - 0x7C)),
        0x2D => 0x49, 0x24 => 0x4A, 0x21 => 0x4B, 0x2E => 0x4C, 0x23 => 0x4D, 0x22 => 0x4E,
        0x27 => 0x4F, 0x25 => 0x50, 0x28 => 0x51, 0x26 => 0x52,
        _ => null
    };

    public void Dispose()
    {
        // The hotkey is bound to this handle, so it is unregistered before the handle is
        // destroyed.
        NativeMethods.UnregisterHotKey(Handle, HOTKEY_TOGGLE_ID);
        DestroyHandle();
    }
}
