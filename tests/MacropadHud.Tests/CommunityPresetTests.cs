using System.Net;
using System.Net.Sockets;
using MacropadHud.Core;
using MacropadHud.Stubs;

namespace MacropadHud.Tests;

public sealed class CommunityPresetTests : IDisposable
{
    private const string Setting = "MACROPAD_HUD_COMMUNITY_URL";
    private readonly string _baseUrl = $"http://127.0.0.1:{FreePort()}";
    private readonly CommunityPresetServer _server;

    public CommunityPresetTests()
    {
        _server = new CommunityPresetServer(_baseUrl);
        Environment.SetEnvironmentVariable(Setting, _baseUrl);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Setting, null);
        _server.Dispose();
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free port. The probe is stopped at once so the port can go
    /// to HttpListener, or stay empty as the unreachable test needs.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static DevicePreset Preset(string id, string key) => new()
    {
        Id = id,
        Name = "Shared " + id,
        AppName = "Figma",
        Os = "windows",
        DeviceProfile = "generic",
        Layers = [new() { Index = 0, Keys = [[key, "KC_B"]] }],
    };

    [Fact]
    public async Task A_published_preset_is_fetched_back_as_a_community_preset_with_its_author()
    {
        var (ok, presets, error) = await PresetLibrary.FetchCommunityPresetsAsync();
        Assert.True(ok, error);
        Assert.Empty(presets);

        var mine = Preset("custom-generic-figma-windows-1a2b3c4d", "KC_A");
        // BuiltIn is set on the upload so the test can show that the fetched copy comes back as a
        // community preset with BuiltIn false.
        mine.BuiltIn = true;
        var (published, shareUrl, publishError) = await PresetLibrary.PublishCommunityPresetAsync(mine, "  Ada  ");
        Assert.True(published, publishError);
        // The share link is the base address, then /p/, then the escaped id, which this id leaves
        // unchanged.
        Assert.Equal($"{_baseUrl}/p/custom-generic-figma-windows-1a2b3c4d", shareUrl);
        // The author name travels with the upload, trimmed of its padding, but it is not written
        // into the caller's preset object.
        Assert.Null(mine.Author);

        (ok, presets, error) = await PresetLibrary.FetchCommunityPresetsAsync();
        Assert.True(ok, error);
        var shared = Assert.Single(presets);
        Assert.Equal((mine.Id, "Ada", true, false), (shared.Id, shared.Author, shared.Community, shared.BuiltIn));
        Assert.Equal(["KC_A", "KC_B"], shared.Layers[0].Keys[0]);
    }

    [Fact]
    public async Task The_server_refuses_a_preset_with_a_blocked_code_or_no_name_and_stores_nothing()
    {
        var (ok, shareUrl, error) = await PresetLibrary.PublishCommunityPresetAsync(Preset("bad", "QK_BOOT"), "Ada");
        Assert.False(ok);
        Assert.Null(shareUrl);
        // The refusal reaches the caller as Error and names layer 0, row 0, col 0 and the blocked
        // token; no share link is returned.
        Assert.Equal("L0 (0,0): Blocked bootloader/reset token \"QK_BOOT\"", error);

        var unnamed = Preset("unnamed", "KC_A");
        unnamed.Name = " ";
        // A name of only whitespace counts as missing.
        Assert.Equal("Preset name is required", (await PresetLibrary.PublishCommunityPresetAsync(unnamed, "Ada")).Error);
        // Neither refused upload was stored.
        Assert.Empty((await PresetLibrary.FetchCommunityPresetsAsync()).Presets);
    }

    [Fact]
    public async Task An_unreachable_server_is_reported_as_not_ok_with_the_message()
    {
        // A port that was just freed has no listener, so both calls fail to connect; Dispose still
        // resets the variable afterwards.
        Environment.SetEnvironmentVariable(Setting, $"http://127.0.0.1:{FreePort()}");

        var (ok, presets, error) = await PresetLibrary.FetchCommunityPresetsAsync();
        Assert.False(ok);
        Assert.Empty(presets);
        // The failure comes back in the tuple rather than as an exception, with an empty list and
        // a non-empty message.
        Assert.False(string.IsNullOrEmpty(error));

        var (published, _, publishError) = await PresetLibrary.PublishCommunityPresetAsync(Preset("x", "KC_A"), "Ada");
        Assert.False(published);
        Assert.False(string.IsNullOrEmpty(publishError));
    }
}
