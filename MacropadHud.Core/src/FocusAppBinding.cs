/*
 * An immutable record holding a name and a path string, compared by value.
 */
namespace MacropadHud.Core;

public sealed record FocusAppBinding(string Name, string Path);
