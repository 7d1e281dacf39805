/*
 * Turns rendered PNG pages into one grey byte per pixel, and writes a grey image back out as a
 * PNG. Decode walks the chunks, joins the IDAT data, inflates it, undoes each row's filter against
 * the row above, then flattens colour and alpha to grey. PdfCheck scans these values for ink and
 * uses Encode to build its contact sheet. Encode writes every row unfiltered as 8-bit grey.
 */
using System.IO.Compression;
using System.Text;

namespace TorbeRex.Studio.Core.Pdf;

/// <summary>A raw view of a PNG's pixels.</summary>
public sealed class PngPixels
{
    // One grey byte a pixel, row by row.
    private readonly byte[] _grey;

    private PngPixels(int width, int height, byte[] grey) => (Width, Height, _grey) = (width, height, grey);

    public int Width { get; }
    public int Height { get; }
    /// <summary>The colour of one pixel.</summary>
    public byte this[int x, int y] => _grey[y * Width + x];

    /// <summary>Decodes a PNG.</summary>
    public static PngPixels Decode(byte[] png)
    {
        if (png.Length < 8 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G') throw new InvalidDataException("Not a PNG.");
        int width = 0, height = 0, type = 0;
        var idat = new MemoryStream();
        // Each chunk is a 4-byte length, a 4-byte type, its data and a 4-byte CRC, so the next one
        // starts length + 12 bytes on.
        for (var at = 8; at + 8 <= png.Length;)
        {
            var length = Int(png, at);
            var kind = Encoding.ASCII.GetString(png, at + 4, 4);
            if (kind == "IHDR")
            {
                (width, height, type) = (Int(png, at + 8), Int(png, at + 12), png[at + 17]);
                // Only 8-bit grey, RGB and their alpha forms; no interlace.
                if (png[at + 16] != 8 || type is 1 or 3 or 5 or > 6 || png[at + 20] != 0) throw new NotSupportedException("Only 8-bit, non-interlaced grey or RGB(A) PNGs are read.");
            }
            if (kind == "IDAT") idat.Write(png, at + 8, length);
            at += length + 12;
        }
        var bpp = type switch { 0 => 1, 2 => 3, 4 => 2, _ => 4 };
        var stride = width * bpp;
        // Each inflated row is one filter-type byte followed by stride bytes; ReadExactly throws
        // if the data runs short.
        var raw = new byte[(stride + 1) * height];
        idat.Position = 0;
        using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.ReadExactly(raw);
        var grey = new byte[width * height];
        // prior starts as zeros, so the first row's Up, Average and Paeth filters see an empty row
        // above it.
        var prior = new byte[stride];
        var row = new byte[stride];
        for (var y = 0; y < height; y++)
        {
            var filter = raw[y * (stride + 1)];
            Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
            for (var i = 0; i < stride; i++)
            {
                int a = i >= bpp ? row[i - bpp] : 0, b = prior[i], c = i >= bpp ? prior[i - bpp] : 0;
                // Byte addition wraps modulo 256, as PNG unfiltering needs; filter 0 and any
                // unknown type add nothing.
                row[i] += (byte)(filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 });
            }
            for (var x = 0; x < width; x++)
            {
                var p = x * bpp;
                // Colour is weighted 299:587:114 per thousand, so pure red 255 gives 76.
                var v = bpp < 3 ? row[p] : (row[p] * 299 + row[p + 1] * 587 + row[p + 2] * 114) / 1000;
                // Alpha is laid over white paper.
                var alpha = bpp is 2 or 4 ? row[p + bpp - 1] : 255;
                // For example, black at alpha 128 gives (0 + 255 × 127) / 255 = 127, a mid grey.
                grey[y * width + x] = (byte)((v * alpha + 255 * (255 - alpha)) / 255);
            }
            (prior, row) = (row, prior);
        }
        return new PngPixels(width, height, grey);
    }

    /// <summary>Writes grey pixels as a PNG.</summary>
    internal static byte[] Encode(int width, int height, Func<int, int, byte> pixel)
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            for (var y = 0; y < height; y++)
            {
                z.WriteByte(0);
                for (var x = 0; x < width; x++) z.WriteByte(pixel(x, y));
            }
        // IHDR data: width, height, bit depth 8, colour type 0 (grey), then compression, filter
        // and interlace all 0.
        byte[] head = [.. BigEndian(width), .. BigEndian(height), 8, 0, 0, 0, 0];
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        foreach (var (kind, data) in new[] { ("IHDR", head), ("IDAT", raw.ToArray()), ("IEND", Array.Empty<byte>()) })
        {
            var chunk = Encoding.ASCII.GetBytes(kind).Concat(data).ToArray();
            png.Write(BigEndian(data.Length));
            png.Write(chunk);
            // The CRC covers the chunk type and data but not the length.
            png.Write(BigEndian((int)Crc(chunk)));
        }
        return png.ToArray();
    }

    private static int Int(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

    private static byte[] BigEndian(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        // Ties go to a, then b; for example a=10, b=20, c=15 gives p=15, and c is picked.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static uint Crc(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var d in data)
        {
            crc ^= d;
            // The reflected CRC-32 polynomial, applied one bit at a time without a lookup table.
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
