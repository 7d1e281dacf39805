using System.IO.Compression;

namespace TorbeRex.Studio.Core.Pdf;

/// <summary>A raw view of a PNG's pixels.</summary>
public sealed class PngPixels
{
    public int Width { get; }
    public int Height { get; }
    /// <summary>The colour of one pixel.</summary>
    public byte this[int x, int y] => throw null!;

    /// <summary>Decodes a PNG.</summary>
    public static PngPixels Decode(byte[] png) => throw null!;
}
