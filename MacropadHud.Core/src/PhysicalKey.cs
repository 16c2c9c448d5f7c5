/*
 * A key's matrix position, layout rectangle and decal flag. Id reads like "r2c3".
 */
namespace MacropadHud.Core;

public sealed record PhysicalKey(
    int Row,
    int Col,
    double X,
    double Y,
    double W = 1,
    double H = 1,
    bool Decal = false)
{
    public string Id => $"r{Row}c{Col}";
}
