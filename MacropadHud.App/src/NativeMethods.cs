using System.Runtime.InteropServices;

namespace MacropadHud.App;

/// <summary>
/// The Win32 functions, constants and structs the app calls for dark title bars, focusing
/// windows, the global hotkey and raw input.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// For WM_INPUT, lParam is the HRAWINPUT handle that is passed to GetRawInputData.
    /// </summary>
    public const int WM_INPUT = 0x00FF;
    public const int WM_HOTKEY = 0x0312;

    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    public const uint MOD_WIN = 0x0008;
    /// <summary>
    /// With MOD_NOREPEAT, holding the hotkey sends one WM_HOTKEY instead of one per auto-repeat.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// The generic Shift, Control and Menu (Alt) codes match either side; the L and R codes below
    /// name one side.
    /// </summary>
    public const ushort VK_SHIFT = 0x10;
    public const ushort VK_CONTROL = 0x11;
    public const ushort VK_MENU = 0x12;
    public const ushort VK_LWIN = 0x5B;
    public const ushort VK_RWIN = 0x5C;
    public const ushort VK_LSHIFT = 0xA0;
    public const ushort VK_RSHIFT = 0xA1;
    public const ushort VK_LCONTROL = 0xA2;
    public const ushort VK_RCONTROL = 0xA3;
    public const ushort VK_LMENU = 0xA4;
    public const ushort VK_RMENU = 0xA5;
    public const ushort VK_VOLUME_MUTE = 0xAD;
    public const ushort VK_VOLUME_DOWN = 0xAE;
    public const ushort VK_VOLUME_UP = 0xAF;
    public const ushort VK_MEDIA_NEXT = 0xB0;
    public const ushort VK_MEDIA_PREV = 0xB1;
    public const ushort VK_MEDIA_PLAY_PAUSE = 0xB3;
    public const ushort VK_OEM_2 = 0xBF;

    /// <summary>
    /// RID_INPUT asks for the header plus the data, and RIDI_DEVICENAME asks for the device path
    /// string.
    /// </summary>
    public const uint RID_INPUT = 0x10000003;
    public const uint RIDI_DEVICENAME = 0x20000007;
    /// <summary>
    /// RIDEV_INPUTSINK delivers input while the window is in the background, and it needs a
    /// non-zero hwndTarget.
    /// </summary>
    public const uint RIDEV_INPUTSINK = 0x00000100;
    public const uint RIM_TYPEMOUSE = 0;
    public const uint RIM_TYPEKEYBOARD = 1;
    public const uint RIM_TYPEHID = 2;
    /// <summary>
    /// This bit is set in RAWKEYBOARD.Flags on key up and clear on key down.
    /// </summary>
    public const ushort RI_KEY_BREAK = 0x0001;
    /// <summary>
    /// When this bit is set in usButtonFlags, usButtonData holds the wheel delta, usually in steps
    /// of 120.
    /// </summary>
    public const ushort RI_MOUSE_WHEEL = 0x0400;

    /// <summary>
    /// These usage page and usage pairs select mice (1,2), keyboards (1,6) and media keys (0x0C,1).
    /// </summary>
    public const ushort HID_USAGE_PAGE_GENERIC = 0x01;
    public const ushort HID_USAGE_PAGE_CONSUMER = 0x0C;
    public const ushort HID_USAGE_GENERIC_MOUSE = 0x02;
    public const ushort HID_USAGE_GENERIC_KEYBOARD = 0x06;
    public const ushort HID_USAGE_CONSUMER_CONTROL = 0x01;

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTDEVICE
    {
        public ushort usUsagePage;
        public ushort usUsage;
        public uint dwFlags;
        public IntPtr hwndTarget;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTHEADER
    {
        public uint dwType;
        public uint dwSize;
        /// <summary>
        /// The two IntPtr fields make the header 16 bytes in a 32-bit process and 24 in a 64-bit
        /// one, so cbSizeHeader must come from Marshal.SizeOf.
        /// </summary>
        public IntPtr hDevice;
        public IntPtr wParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWKEYBOARD
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint ExtraInformation;
    }

    /// <summary>
    /// usButtonFlags and usButtonData share a union with ulButtons; usButtonData is the signed
    /// wheel delta.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct RAWMOUSE
    {
        [FieldOffset(0)] public ushort usFlags;
        [FieldOffset(4)] public uint ulButtons;
        [FieldOffset(4)] public ushort usButtonFlags;
        [FieldOffset(6)] public short usButtonData;
        [FieldOffset(8)] public uint ulRawButtons;
        [FieldOffset(12)] public int lLastX;
        [FieldOffset(16)] public int lLastY;
        [FieldOffset(20)] public uint ulExtraInformation;
    }

    /// <summary>Only the two counts: the report bytes start right after this struct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RAWHID
    {
        public uint dwSizeHid;
        public uint dwCount;
    }

    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Registration fails if the combination is already taken; SetLastError makes the reason
    /// readable through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

    /// <summary>
    /// Called with pData zero, it only writes the required size into pcbSize. On error it returns
    /// uint.MaxValue.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand, IntPtr pData, ref uint pcbSize, uint cbSizeHeader);

    /// <summary>
    /// For RIDI_DEVICENAME, pcbSize counts characters, not bytes, and the name is UTF-16 to match
    /// CharSet.Unicode.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint uiCommand, IntPtr pData, ref uint pcbSize);

    /// <summary>
    /// A negative result (high bit set) means the key is down at the time of the call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);
}
