namespace MacropadHud.Core;

/// <summary>
/// Which thing is currently being edited.
/// </summary>
public sealed record EditingTarget(
    EditingTargetKind Kind,
    string DeviceId,
    int    Layer,
    int    RowOrIndex,
    int    ColOrSlot,
    bool   IsCw = false);
