using HidSharp;
using MacropadHud.Core;

namespace MacropadHud.App;

/// <summary>
/// Raw HID access through HidSharp: lists the raw HID interfaces of Vial and VIA pads and opens
/// them for 32-byte request/reply exchanges.
/// </summary>
public sealed class WinRawHidBackend : IRawHidBackend
{
    // The raw HID interface QMK exposes for VIA and Vial: usage page 0xFF60, usage 0x61.
    private const uint RawUsage = 0xFF60_0061;
    private const int ReportLength = 32;

    public List<RawHidEndpointInfo> DiscoverAllEndpoints()
    {
        var endpoints = new List<RawHidEndpointInfo>();
        foreach (var device in RawInterfaces())
        {
            endpoints.Add(new RawHidEndpointInfo(device.VendorID, device.ProductID,
                Safe(device.GetManufacturer), Safe(device.GetProductName), Safe(device.GetSerialNumber), device.DevicePath));
        }
        return endpoints;
    }

    public IRawHidSession? OpenSession(RawHidEndpointInfo endpoint)
    {
        try
        {
            // An endpoint rebuilt from a device model has no path, so the first matching interface
            // is taken.
            var device = RawInterfaces().FirstOrDefault(d => string.IsNullOrEmpty(endpoint.DevicePath)
                ? d.VendorID == endpoint.Vid && d.ProductID == endpoint.Pid
                : string.Equals(d.DevicePath, endpoint.DevicePath, StringComparison.OrdinalIgnoreCase));
            return device is not null && device.TryOpen(out HidStream stream) ? new Session(stream) : null;
        }
        catch
        {
            return null;
        }
    }

    private static IEnumerable<HidDevice> RawInterfaces()
    {
        foreach (var device in DeviceList.Local.GetHidDevices())
        {
            bool isRaw;
            try
            {
                isRaw = device.GetReportDescriptor().DeviceItems.Any(item =>
                    item.Usages.GetAllValues().Any(u => u == RawUsage));
            }
            catch
            {
                // A device whose descriptor cannot be read is not one of ours.
                isRaw = false;
            }
            if (isRaw) yield return device;
        }
    }

    private static string Safe(Func<string> read)
    {
        try { return read() ?? ""; }
        catch { return ""; }
    }

    private sealed class Session(HidStream stream) : IRawHidSession
    {
        public byte[]? Send(byte[] request, int timeoutMs)
        {
            try
            {
                // Byte 0 is the report id, 0 for raw HID; the request follows, zero-padded.
                var report = new byte[ReportLength + 1];
                Array.Copy(request, 0, report, 1, Math.Min(request.Length, ReportLength));
                stream.ReadTimeout = timeoutMs;
                stream.WriteTimeout = timeoutMs;
                stream.Write(report);
                var reply = stream.Read();
                return reply.Length > 1 ? reply[1..Math.Min(reply.Length, ReportLength + 1)] : null;
            }
            catch
            {
                return null;
            }
        }

        public void Dispose() => stream.Dispose();
    }
}
