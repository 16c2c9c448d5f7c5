namespace MacropadHud.Core;

/// <summary>
/// A raw HID interface, identified by vendor and product id.
/// </summary>
public sealed record RawHidEndpointInfo(
    int    Vid,
    int    Pid,
    string Manufacturer,
    string Product,
    string Serial,
    string DevicePath = "")
{
    /// <summary>
    /// Vid 4660 and Pid 171 give "1234:00AB"; serial and path don't count.
    /// </summary>
    public string Id => $"{Vid:X4}:{Pid:X4}";
}
