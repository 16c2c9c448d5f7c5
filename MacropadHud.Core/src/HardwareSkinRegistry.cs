using System.Text.Json;

namespace MacropadHud.Core;

/// <summary>
/// The built-in skins plus any the user drops into the Skins folder, one folder a skin, each with
/// a manifest.json.
/// </summary>
public static class HardwareSkinRegistry
{
    public static string UserSkinsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Macropad HUD", "Skins");

    private static readonly HardwareSkinManifest[] BuiltIn =
    [
        new()
        {
            Id = "generic",
            Name = "Generic Macropad",
            Colorways = [new() { Id = "graphite", Name = "Graphite" }],
        },
        new()
        {
            Id = "knobx1",
            Name = "Single Knob",
            Colorways = [new() { Id = "silver", Name = "Silver", Case = "#C9CED6", Keycap = "#E4E7EC", Legend = "#12151B" }],
        },
    ];

    /// <summary>User skins come first, so one with a built-in Id replaces it.</summary>
    public static List<HardwareSkinManifest> LoadManifests()
    {
        var list = new List<HardwareSkinManifest>();
        if (Directory.Exists(UserSkinsRoot))
        {
            foreach (var dir in Directory.EnumerateDirectories(UserSkinsRoot))
            {
                try
                {
                    var manifest = JsonSerializer.Deserialize<HardwareSkinManifest>(
                        File.ReadAllText(Path.Combine(dir, "manifest.json")));
                    // A skin with no colourway could not be painted, so it is left out.
                    if (manifest is not null && !string.IsNullOrWhiteSpace(manifest.Id) && manifest.Colorways.Count > 0)
                        list.Add(manifest);
                }
                catch
                {
                    // A folder without a readable manifest is not a skin.
                }
            }
        }
        list.AddRange(BuiltIn);
        return list;
    }

    /// <summary>
    /// The skin listing the device's id; else "knobx1" for a single-knob pad; else null, which
    /// callers treat as "generic".
    /// </summary>
    public static string? ResolveSkinId(DeviceModel device) => ResolveSkinId(device, LoadManifests());

    private static string? ResolveSkinId(DeviceModel device, List<HardwareSkinManifest> manifests)
    {
        var listed = manifests.FirstOrDefault(m =>
            m.DeviceIds.Any(id => id.Equals(device.Id, StringComparison.OrdinalIgnoreCase)));
        if (listed is not null) return listed.Id;
        return device.IsSingleKnob ? "knobx1" : null;
    }

    public static HardwareSkinManifest GetManifest(DeviceModel device)
    {
        // The skins folder is read once for both the lookup and the manifest.
        var manifests = LoadManifests();
        var id = ResolveSkinId(device, manifests) ?? "generic";
        return manifests.FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
               ?? manifests.First(m => m.Id == "generic");
    }
}
