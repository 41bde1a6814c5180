/*
 * Decodes a DXT5 surface into a packed RGBA8888 buffer; its 16-byte blocks are stored tile by tile
 * in row-major order. Each 4x4 tile builds an eight-entry alpha palette and a four-entry colour
 * palette. Each texel then looks up its 3-bit alpha index and its 2-bit colour index. Expand565
 * widens the packed colour endpoints to 8 bits per channel.
 */
namespace DradeVan.Core;

/// <summary>DXT5 block decoding. Blocks are 16 bytes: alpha (2 endpoints + 48 bits of 3-bit indices), colour (RGB565 endpoints + 32 bits of 2-bit indices).</summary>
internal static class Dxt
{
    public static byte[] DecodeDxt5(byte[] blocks, int width, int height)
    {
        var rgba = new byte[width * height * 4];
        // Sizes are truncated to whole tiles, so with a width of 6 only columns 0-3 are written
        // and the rest stay zero.
        var tilesX = width / 4;
        var tilesY = height / 4;
        Span<byte> alpha = stackalloc byte[8];
        Span<int> colour = stackalloc int[3 * 4];   // 4 entries x RGB

        for (var ty = 0; ty < tilesY; ty++)
            for (var tx = 0; tx < tilesX; tx++)
            {
                var block = (ty * tilesX + tx) * 16;

                var a0 = blocks[block];
                var a1 = blocks[block + 1];
                alpha[0] = a0;
                alpha[1] = a1;
                // With a0 > a1 the six interpolated values step evenly between the endpoints; for
                // example a0=255 and a1=0 give alpha[2]=1530/7=218. Otherwise four values are
                // interpolated, and entries 6 and 7 are fixed at 0 and 255.
                for (var i = 2; i < 8; i++)
                    alpha[i] = a0 > a1 ? (byte)(((8 - i) * a0 + (i - 1) * a1) / 7)
                        : i < 6 ? (byte)(((6 - i) * a0 + (i - 1) * a1) / 5)
                        : i == 6 ? (byte)0 : (byte)255;

                var alphaBits = 0UL;
                for (var i = 0; i < 6; i++)
                    alphaBits |= (ulong)blocks[block + 2 + i] << (8 * i);

                var c0 = (ushort)(blocks[block + 8] | blocks[block + 9] << 8);
                var c1 = (ushort)(blocks[block + 10] | blocks[block + 11] << 8);
                Expand565(c0, colour, 0);
                Expand565(c1, colour, 3);
                // Colour always uses four-entry mode: entries 2 and 3 lie one third and two thirds
                // of the way from c0 to c1, and are stored at offsets 6 and 9.
                for (var i = 0; i < 3; i++)
                {
                    colour[6 + i] = (2 * colour[i] + colour[3 + i]) / 3;
                    colour[9 + i] = (colour[i] + 2 * colour[3 + i]) / 3;
                }

                var colourBits = (uint)(blocks[block + 12] | blocks[block + 13] << 8
                                        | blocks[block + 14] << 16 | blocks[block + 15] << 24);

                for (var px = 0; px < 16; px++)
                {
                    // px & 3 is the column and px >> 2 the row within the tile; the colour indices
                    // use 2 bits per texel and the alpha indices 3.
                    var x = tx * 4 + (px & 3);
                    var y = ty * 4 + (px >> 2);
                    var o = (y * width + x) * 4;

                    var ci = (int)(colourBits >> (2 * px) & 3) * 3;
                    rgba[o] = (byte)colour[ci];
                    rgba[o + 1] = (byte)colour[ci + 1];
                    rgba[o + 2] = (byte)colour[ci + 2];
                    rgba[o + 3] = alpha[(int)(alphaBits >> (3 * px) & 7)];
                }
            }
        return rgba;
    }

    private static void Expand565(ushort c, Span<int> dst, int at)
    {
        var r = c >> 11 & 0x1F;
        var g = c >> 5 & 0x3F;
        var b = c & 0x1F;
        // The top bits are repeated into the low bits so that full scale maps to 255: r=31 gives
        // 248 | 7 = 255, and 0 stays 0.
        dst[at] = r << 3 | r >> 2;
        dst[at + 1] = g << 2 | g >> 4;
        dst[at + 2] = b << 3 | b >> 2;
    }
}
