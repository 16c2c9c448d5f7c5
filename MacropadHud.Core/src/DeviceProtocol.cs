namespace MacropadHud.Core;

/// <summary>
/// Result of the handshake-time protocol probe.
/// </summary>
public sealed record DeviceProtocol(
    ProtocolKind Kind,
    int ViaVersion,
    int VialVersion = 0,
    ulong Uid = 0)
{
    /// <summary>
    /// Any kind other than Vial is treated as VIA by the badge and legacy-mouse checks, which then
    /// read only ViaVersion.
    /// </summary>
    public bool IsVial => Kind == ProtocolKind.Vial;

    /// <summary>Compact badge text naming the protocol and its version.</summary>
    public string BadgeText => Kind == ProtocolKind.Vial ? $"Vial v{VialVersion}" : $"VIA v{ViaVersion}";

    /// <summary>
    /// True for Vial up to version 5, or VIA up to version 9.
    /// </summary>
    public bool IsVialLegacyMouse => Kind == ProtocolKind.Vial ? VialVersion <= 5 : ViaVersion <= 9;
}
