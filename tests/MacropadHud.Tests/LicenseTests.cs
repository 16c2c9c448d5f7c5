/*
 * Checks Ed25519-signed licence envelopes against a key pair made for each test. A payload JSON is
 * signed with BouncyCastle, wrapped with its signature in base64 in a SignedLicenseEnvelope, and
 * passed to LicenseManager together with a fixed clock. The cases cover a valid licence, expiry, a
 * swapped payload and a foreign public key. They also check that malformed input yields an Invalid
 * state with a reason rather than an exception.
 */
using System.Text;
using System.Text.Json;
using MacropadHud.Core;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;

namespace MacropadHud.Tests;

public class LicenseTests
{
    /// <summary>
    /// A fixed clock keeps the expiry results independent of when the tests run. It falls before
    /// the signed expiresAt.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 0, 0, 0, TimeSpan.Zero);

    /// <summary>A key pair made for the test; no product key exists or is made.</summary>
    private static (byte[] Private, byte[] Public) NewKeyPair()
    {
        var sk = new byte[Ed25519.SecretKeySize];
        Ed25519.GeneratePrivateKey(new SecureRandom(), sk);
        var pk = new byte[Ed25519.PublicKeySize];
        Ed25519.GeneratePublicKey(sk, 0, pk, 0);
        return (sk, pk);
    }

    /// <summary>
    /// Signs exactly the UTF-8 bytes placed in the envelope, so any change to the payload text
    /// breaks the signature.
    /// </summary>
    private static string Sign(byte[] sk, string payloadJson)
    {
        var payload = Encoding.UTF8.GetBytes(payloadJson);
        var sig = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(sk, 0, payload, 0, payload.Length, sig, 0);
        return JsonSerializer.Serialize(new SignedLicenseEnvelope
        {
            Version = 1,
            PayloadBase64 = Convert.ToBase64String(payload),
            SignatureBase64 = Convert.ToBase64String(sig),
        });
    }

    [Fact]
    public void A_signed_licence_is_valid_until_it_expires_and_invalid_once_tampered_with()
    {
        var (sk, pk) = NewKeyPair();
        var path = Path.Combine(TestEnvironment.NewFolder(), "license.lic");
        File.WriteAllText(path, Sign(sk, """{"licensee": "Ada", "edition": "evaluation", "issuedAt": "2026-12-01", "expiresAt": "2027-01-01T00:00:00Z", "allowedDevices": ["1234:*"]}"""));

        var valid = LicenseManager.VerifyLicenseFile(path, pk, Now);
        Assert.Equal(LicenseStateKind.Valid, valid.Kind);
        Assert.Equal(("Ada", "evaluation"), (valid.Licensee, valid.Edition));
        Assert.True(valid.IsAuthorized);
        Assert.Equal(["1234:*"], valid.AllowedDevices!);

        // Two months on lies past expiresAt, so the same signed file becomes Expired and is no
        // longer authorized.
        var expired = LicenseManager.VerifyLicenseFile(path, pk, Now.AddMonths(2));
        Assert.Equal(LicenseStateKind.Expired, expired.Kind);
        Assert.False(expired.IsAuthorized);

        var envelope = JsonSerializer.Deserialize<SignedLicenseEnvelope>(File.ReadAllText(path))!;
        // Only the payload is replaced and the old signature is kept. Verification must then fail
        // even though the new JSON parses.
        envelope.PayloadBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            """{"licensee": "Ada", "edition": "pro", "issuedAt": "2026-12-01"}"""));
        var tampered = LicenseManager.VerifyLicenseJson(JsonSerializer.Serialize(envelope), pk, Now);
        Assert.Equal(LicenseStateKind.Invalid, tampered.Kind);
        Assert.Equal("License signature verification failed.", tampered.Reason);

        var otherKey = NewKeyPair().Public;
        // Checking a genuine signature against an unrelated public key also yields Invalid.
        Assert.Equal(LicenseStateKind.Invalid, LicenseManager.VerifyLicenseFile(path, otherKey, Now).Kind);
    }

    [Fact]
    public void Malformed_envelopes_keys_and_dates_are_invalid_without_throwing()
    {
        var (sk, pk) = NewKeyPair();
        Assert.Equal("License file is corrupted or unreadable.", LicenseManager.VerifyLicenseJson("not json", pk).Reason);
        // Version 2 is not accepted. Version 1 with a payload that is not base64 counts as a
        // format error rather than corruption.
        Assert.Equal("Unsupported license format.", LicenseManager.VerifyLicenseJson("""{"version": 2}""", pk).Reason);
        Assert.Equal("Unsupported license format.", LicenseManager.VerifyLicenseJson("""{"version": 1, "payloadBase64": "%%"}""", pk).Reason);
        Assert.Equal("License file is corrupted or unreadable.", LicenseManager.VerifyLicenseFile("/no/such/license.lic", pk).Reason);

        // A payload with a valid signature is still rejected when expiresAt does not parse as a
        // timestamp.
        var signed = Sign(sk, """{"licensee": "Ada", "expiresAt": "someday"}""");
        Assert.Equal("Invalid expiration timestamp in license.", LicenseManager.VerifyLicenseJson(signed, pk).Reason);
        // A 16-byte public key, half the Ed25519 size, is reported as a signature failure.
        Assert.Equal("License signature verification failed.", LicenseManager.VerifyLicenseJson(signed, pk[..16]).Reason);
        // The verifier returns false for a 10-byte signature instead of throwing.
        Assert.False(Ed25519Verifier.Verify(pk, [1, 2, 3], new byte[10]));
    }
}
