/*
 * Writes an RGBA8888 buffer to disk as a PNG: the signature, then IHDR, then one IDAT, then IEND.
 * The IDAT holds every row, each prefixed by a zero filter byte, all zlib-compressed together.
 * Chunk frames each payload with its big-endian length and a CRC-32 taken over the type and the
 * data. The CRC uses a lookup table built once when the type is initialised.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace DradeVan.Core;

/// <summary>
/// A minimal RGBA PNG writer: 8-bit RGBA, unfiltered rows, one zlib-compressed
/// IDAT chunk, so no native imaging codec is needed.
/// </summary>
public static class PngWriter
{
    public static void Write(string path, byte[] rgba, int width, int height)
    {
        using var stream = File.Create(path);
        stream.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        // Bytes 10 to 12 stay zero, which selects compression method 0, filter method 0 and no
        // interlacing.
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], height);
        header[8] = 8;   // bit depth
        header[9] = 6;   // RGBA
        Chunk(stream, "IHDR", header.ToArray());

        using var compressed = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the zlib stream is disposed; the zlib
        // stream must be disposed before ToArray so that its trailer is flushed.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (var y = 0; y < height; y++)
            {
                zlib.WriteByte(0);                              // no filter
                zlib.Write(rgba, y * width * 4, width * 4);
            }
        }
        Chunk(stream, "IDAT", compressed.ToArray());
        Chunk(stream, "IEND", []);
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        s.Write(length);

        var name = Encoding.ASCII.GetBytes(type);
        s.Write(name);
        s.Write(data);

        // The CRC starts at all ones, runs over the type and then the data, and is inverted at the
        // end.
        var crc = Crc32(name, 0xFFFFFFFFu);
        crc = Crc32(data, crc) ^ 0xFFFFFFFFu;
        Span<byte> checksum = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(checksum, crc);
        s.Write(checksum);
    }

    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            // Each step shifts right one bit and applies the reflected CRC-32 polynomial when the
            // low bit is set.
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }

    private static uint Crc32(byte[] data, uint crc)
    {
        foreach (var b in data)
            crc = Table[(int)(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
