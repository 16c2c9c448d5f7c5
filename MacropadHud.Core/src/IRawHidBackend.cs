namespace MacropadHud.Core;

/// <summary>
/// Opens raw HID sessions to pads; the app hands on to the OS, tests to a simulated pad.
/// </summary>
public interface IRawHidBackend
{
    /// <summary>Null when the endpoint cannot be opened, for example while another program holds it.</summary>
    IRawHidSession? OpenSession(RawHidEndpointInfo endpoint);
}

/// <summary>
/// One open raw HID interface.
/// </summary>
public interface IRawHidSession : IDisposable
{
    /// <summary>Sends one request and returns the pad's 32-byte reply, or null on a timeout or error.</summary>
    byte[]? Send(byte[] request, int timeoutMs);
}
