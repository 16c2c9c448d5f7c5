namespace MacropadHud.Core;

/// <summary>
/// The kind of slot an EditingTarget points at.
/// </summary>
public enum EditingTargetKind
{
    Key,
    Encoder,
    TapDance,
}
