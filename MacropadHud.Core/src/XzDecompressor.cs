using SharpCompress.Compressors.Xz;

namespace MacropadHud.Core;

/// <summary>
/// Unpacks the XZ-compressed keyboard definition a Vial pad sends.
/// </summary>
public static class XzDecompressor
{
    /// <summary>Returns null when the data is not valid XZ, so the caller falls back to VIA.</summary>
    public static byte[]? Decompress(byte[] data)
    {
        try
        {
            using var xz = new XZStream(new MemoryStream(data));
            using var output = new MemoryStream();
            xz.CopyTo(output);
            return output.ToArray();
        }
        catch
        {
            return null;
        }
    }
}
