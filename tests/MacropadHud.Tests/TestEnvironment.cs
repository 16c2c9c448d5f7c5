using System.Runtime.CompilerServices;
using MacropadHud.Core;

// The tests share one temporary profile (presets, backups, skins, focus-apps.json), so they run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MacropadHud.Tests;

internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "macropad-hud-tests-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>
    /// Points the user-data folders (%AppData% is XDG_CONFIG_HOME here, the profile HOME) at a
    /// temporary folder before any test runs, so no test touches a real profile.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath gives "" for a folder that does not exist, so it is made first.
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
    }

    public static string NewFolder()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A pad as RawHidProtocol would load it: a key on every cell, the given encoders and tap
    /// dances, every map zeroed.
    /// </summary>
    public static DeviceModel Pad(string id, int layers, int rows, int cols, int encoders = 0, int tapDances = 0, int viaVersion = 12)
    {
        return new DeviceModel
        {
            Id = id,
            Product = "Test Pad",
            Proto = new DeviceProtocol(ProtocolKind.Via, viaVersion),
            Rows = rows,
            Cols = cols,
            LayerCount = layers,
            Keys = Enumerable.Range(0, rows * cols).Select(i => new PhysicalKey(i / cols, i % cols, i % cols, i / cols)).ToList(),
            Encoders = Enumerable.Range(0, encoders).Select(i => new PhysicalEncoder(i, $"Knob {i}")).ToList(),
            Keymap = Enumerable.Range(0, layers).Select(_ => Enumerable.Range(0, rows).Select(_ => new ushort[cols]).ToArray()).ToArray(),
            EncoderMap = Enumerable.Range(0, layers).Select(_ => Enumerable.Range(0, encoders).Select(_ => new ushort[2]).ToArray()).ToArray(),
            TapDances = Enumerable.Range(0, tapDances).Select(_ => new TapDanceData()).ToList(),
        };
    }
}
