namespace MacropadHud.Core;

/// <summary>
/// Outcome of the licence check. Only Valid and UnrestrictedDev authorize the HUD.
/// </summary>
public enum LicenseStateKind
{
    Missing,
    Valid,
    Expired,
    Invalid,
    UnrestrictedDev,
}
