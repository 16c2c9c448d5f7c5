/*
 * Defines a signed license format and checks it into a LicenseStatus. VerifyLicenseJson decodes
 * the envelope, base64-decodes payload and signature, and verifies the signature over the raw
 * payload bytes. Only then does it decode the payload and check expiry. Each failure becomes an
 * Invalid or Expired status with a reason instead of an exception. A LicenseManager instance holds
 * the current Status, which Reload sets and IsAuthorized and IsDeviceAllowed read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MacropadHud.Core;

public sealed class LicensePayload
{
    [JsonPropertyName("licensee")] public string Licensee { get; set; } = "";
    [JsonPropertyName("edition")] public string Edition { get; set; } = "";
    [JsonPropertyName("issuedAt")] public string IssuedAt { get; set; } = "";
    /// <summary>
    /// ExpiresAt stays a string here and is parsed during verification. Null, empty or whitespace
    /// means no expiry.
    /// </summary>
    [JsonPropertyName("expiresAt")] public string? ExpiresAt { get; set; }
    [JsonPropertyName("allowedDevices")] public List<string>? AllowedDevices { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }
}

public sealed class SignedLicenseEnvelope
{
    /// <summary>
    /// Only version 1 is accepted.
    /// </summary>
    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("payloadBase64")] public string PayloadBase64 { get; set; } = "";
    [JsonPropertyName("signatureBase64")] public string SignatureBase64 { get; set; } = "";
}

public sealed record LicenseStatus(
    LicenseStateKind Kind,
    string? Licensee = null,
    string? Edition = null,
    DateTimeOffset? ExpiresAt = null,
    IReadOnlyList<string>? AllowedDevices = null,
    string? Reason = null)
{
    /// <summary>
    /// UnrestrictedDev counts as authorized as well as Valid.
    /// </summary>
    public bool IsAuthorized => Kind is LicenseStateKind.Valid or LicenseStateKind.UnrestrictedDev;

    public string? BadgeText
    {
        get
        {
            // A badge appears only for a Valid license whose edition is "evaluation", in any
            // letter case.
            if (Kind != LicenseStateKind.Valid || !string.Equals(Edition, "evaluation", StringComparison.OrdinalIgnoreCase))
                return null;
            if (ExpiresAt is { } exp)
            {
                // Days are truncated and clamped at zero: 2.9 days left shows "2d", and a past
                // date shows "0d".
                var days = Math.Max(0, (int)(exp - DateTimeOffset.UtcNow).TotalDays);
                return $"EVAL • {Licensee} ({days}d)";
            }
            return $"EVAL • {Licensee}";
        }
    }
}

public sealed class LicenseManager
{
    /// <summary>
    /// Every instance starts UnrestrictedDev before the constructor calls Reload.
    /// </summary>
    public LicenseStatus Status { get; private set; } = new(LicenseStateKind.UnrestrictedDev);

    public bool IsAuthorized => Status.IsAuthorized;

    /// <summary>
    /// Per-user copy under the roaming application data folder. BundledLicensePath is the copy
    /// beside the executable.
    /// </summary>
    public static string UserLicensePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Macropad HUD", "license.lic");

    public static string BundledLicensePath => Path.Combine(AppContext.BaseDirectory, "license.lic");

    public LicenseManager() => Reload();

    public void Reload()
    {
        Status = new LicenseStatus(LicenseStateKind.UnrestrictedDev);
    }

    public static LicenseStatus VerifyLicenseFile(string path, ReadOnlySpan<byte> publicKey, DateTimeOffset? now = null)
    {
        try
        {
            // Reading errors such as a missing file are caught below and reported as Invalid.
            return VerifyLicenseJson(File.ReadAllText(path), publicKey, now);
        }
        catch
        {
            return new LicenseStatus(LicenseStateKind.Invalid, Reason: "License file is corrupted or unreadable.");
        }
    }

    public static LicenseStatus VerifyLicenseJson(string json, ReadOnlySpan<byte> publicKey, DateTimeOffset? now = null)
    {
        SignedLicenseEnvelope? env;
        try { env = JsonSerializer.Deserialize<SignedLicenseEnvelope>(json); }
        catch { return new LicenseStatus(LicenseStateKind.Invalid, Reason: "License file is corrupted or unreadable."); }

        if (env is null || env.Version != 1)
            return new LicenseStatus(LicenseStateKind.Invalid, Reason: "Unsupported license format.");

        byte[] payloadBytes, sig;
        try
        {
            // Malformed base64 in either field is reported as an unsupported format.
            payloadBytes = Convert.FromBase64String(env.PayloadBase64);
            sig = Convert.FromBase64String(env.SignatureBase64);
        }
        catch { return new LicenseStatus(LicenseStateKind.Invalid, Reason: "Unsupported license format."); }

        // The payload is checked before it is deserialized, so its fields are only read from
        // signed bytes.
        if (!Ed25519Verifier.Verify(publicKey, payloadBytes, sig))
            return new LicenseStatus(LicenseStateKind.Invalid, Reason: "License signature verification failed.");

        LicensePayload? payload;
        try { payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes); }
        catch { return new LicenseStatus(LicenseStateKind.Invalid, Reason: "License payload could not be decoded."); }

        if (payload is null)
            return new LicenseStatus(LicenseStateKind.Invalid, Reason: "License payload could not be decoded.");

        DateTimeOffset? exp = null;
        if (!string.IsNullOrWhiteSpace(payload.ExpiresAt))
        {
            // A timestamp that cannot be parsed makes the license Invalid rather than
            // non-expiring.
            if (!DateTimeOffset.TryParse(payload.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsedExp))
                return new LicenseStatus(LicenseStateKind.Invalid, Reason: "Invalid expiration timestamp in license.");
            exp = parsedExp;
            // The optional now lets callers verify at a fixed time. The comparison is strict, so a
            // license is still Valid at its exact expiry instant.
            if ((now ?? DateTimeOffset.UtcNow) > parsedExp)
                return new LicenseStatus(LicenseStateKind.Expired, payload.Licensee, ExpiresAt: parsedExp);
        }

        return new LicenseStatus(
            LicenseStateKind.Valid,
            payload.Licensee,
            payload.Edition,
            exp,
            payload.AllowedDevices ?? []);
    }

    public bool IsDeviceAllowed(ushort vendorId, ushort productId)
    {
        if (Status.Kind == LicenseStateKind.UnrestrictedDev) return true;
        if (Status.Kind != LicenseStateKind.Valid) return false;
        var list = Status.AllowedDevices;
        if (list is null || list.Count == 0) return true;

        // Vendor 0x1234 and product 0xABCD give "1234:ABCD" and "1234:*".
        var full = $"{vendorId:X4}:{productId:X4}";
        var vidWild = $"{vendorId:X4}:*";
        return list.Any(p =>
        {
            // Entries are trimmed and uppercased, so " 1234:abcd" matches. "*" or "*:*" match
            // every device.
            var norm = p.Trim().ToUpperInvariant();
            return norm is "*" or "*:*" || norm == full || norm == vidWild;
        });
    }

    /// <summary>Copies a license file to the user license location and reloads.</summary>
    public bool ImportLicense(string sourcePath)
    {
        try
        {
            // The user license path always has a parent folder, hence the null-forgiving operator.
            var dir = Path.GetDirectoryName(UserLicensePath)!;
            Directory.CreateDirectory(dir);
            File.Copy(sourcePath, UserLicensePath, overwrite: true);
            Reload();
            return IsAuthorized;
        }
        catch
        {
            // If the copy fails, Status is left as it was.
            return false;
        }
    }

    /// <summary>Shared instance.</summary>
    public static LicenseManager Shared { get; } = new();
}
