// Stand-in: a small working replacement of the community preset server, with in-memory state.
// It serves the two endpoints PresetLibrary calls, on the loopback address its caller gives.
using System.Net;
using System.Text;
using System.Text.Json;
using MacropadHud.Core;

namespace MacropadHud.Stubs;

public sealed class CommunityPresetServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<DevicePreset> _presets = new();
    private readonly string _baseUrl;

    /// <summary>Starts serving at baseUrl, for example "http://127.0.0.1:5080".</summary>
    public CommunityPresetServer(string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _listener.Prefixes.Add(_baseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            try { await HandleAsync(context); }
            catch { context.Response.Abort(); }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        if (request.Url!.AbsolutePath.TrimEnd('/') != "/api/presets")
        {
            await ReplyAsync(context, 404, new { ok = false, errors = new[] { "Not found" } });
            return;
        }
        if (request.HttpMethod == "GET")
        {
            List<DevicePreset> all;
            lock (_presets) all = _presets.ToList();
            await ReplyAsync(context, 200, new { community = all });
            return;
        }
        if (request.HttpMethod != "POST")
        {
            await ReplyAsync(context, 405, new { ok = false, errors = new[] { "Method not allowed" } });
            return;
        }

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        DevicePreset? preset;
        try { preset = JsonSerializer.Deserialize<DevicePreset>(await reader.ReadToEndAsync()); }
        catch (JsonException) { preset = null; }
        if (preset is null)
        {
            await ReplyAsync(context, 400, new { ok = false, errors = new[] { "Body is not a preset" } });
            return;
        }

        // The server checks again what the app checked before uploading, so a client that skips
        // its own check cannot publish unsafe codes.
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(preset.Name)) errors.Add("Preset name is required");
        errors.AddRange(PresetLibrary.ValidatePresetSafety(preset, isVialLegacyMouse: false));
        if (errors.Count > 0)
        {
            await ReplyAsync(context, 422, new { ok = false, errors });
            return;
        }

        lock (_presets)
        {
            // Publishing the same id again replaces the earlier upload.
            _presets.RemoveAll(p => p.Id.Equals(preset.Id, StringComparison.OrdinalIgnoreCase));
            _presets.Add(preset);
        }
        await ReplyAsync(context, 200, new { ok = true, shareUrl = $"{_baseUrl}/p/{Uri.EscapeDataString(preset.Id)}" });
    }

    private static async Task ReplyAsync(HttpListenerContext context, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
