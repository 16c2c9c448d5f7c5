using Org.BouncyCastle.Math.EC.Rfc8032;

namespace MacropadHud.Core;

/// <summary>
/// Checks an Ed25519 licence signature.
/// </summary>
public static class Ed25519Verifier
{
    /// <summary>A key or signature of the wrong length gives false rather than an exception.</summary>
    public static bool Verify(ReadOnlySpan<byte> publicKey, byte[] message, byte[] signature)
    {
        if (publicKey.Length != Ed25519.PublicKeySize || signature.Length != Ed25519.SignatureSize)
            return false;
        try
        {
            return Ed25519.Verify(signature, 0, publicKey.ToArray(), 0, message, 0, message.Length);
        }
        catch
        {
            return false;
        }
    }
}
