namespace DradeVan.Core;

/// <summary>
/// Xenon (Xbox 360) texture tiling.
/// </summary>
internal static class Xenos
{
    private static int Align(int v, int a) => (v + a - 1) / a * a;

    /// <summary>Linear position (x,y), in block units, of the block at a tiled offset.</summary>
    private static (int X, int Y) TiledXy(int offset, int width, int pitch)
    {
        // Tiling works on rows padded to a multiple of 32 blocks.
        var widthAligned = Align(width, 32);
        // This gives log2 of bytes per block for 4, 8 and 16: pitch 16 gives 4 + 0 = 4, pitch 8
        // gives 2 + 1 = 3, and pitch 4 gives 1 + 1 = 2.
        var tileShift = (pitch >> 2) + (pitch >> 1 >> (pitch >> 2));
        var granule = offset << tileShift;
        var address = ((granule & ~0xFFF) >> 3)
                    + ((granule & 0x700) >> 2)
                    + (granule & 0x3F);

        var tile = address >> (7 + tileShift);
        var xShift = 5 + tileShift;
        var x = (tile % (widthAligned >> 5)) << 2;
        var yShift = 6 + tileShift;
        var uTile = (((address >> xShift) & 2) + (granule >> 6)) & 3;
        x += uTile;
        x = (x << 3) + ((((address >> 1) & ~15) + (address & 15) & (pitch << 3) - 1) >> tileShift);

        var y = (tile / (widthAligned >> 5)) << 2;
        var vTile = ((address >> yShift) & 1) + ((granule & 0x800) >> 10);
        y += vTile;
        y = (y << 3)
            + ((address & ((pitch << 6) - 1 & ~31)) + ((address & 15) << 1) >> (3 + tileShift) & ~1)
            + ((address & 16) >> 4);
        return (x, y);
    }

    /// <summary>Copies a tiled surface (blocks packed tightly in address order) back to linear layout.</summary>
    public static byte[] Untile(byte[] tiled, int wb, int hb, int pitch)
    {
        var wbAligned = Align(wb, 32);
        var hbAligned = Align(hb, 32);
        // The output is packed tightly at wb x hb. The 32-block padding exists only in the tiled
        // source.
        var linear = new byte[wb * hb * pitch];
        // Walks the padded surface but never past the bytes actually supplied. Blocks that land in
        // padding are dropped at the next check.
        var blocks = Math.Min(wbAligned * hbAligned, tiled.Length / pitch);
        for (var t = 0; t < blocks; t++)
        {
            var (x, y) = TiledXy(t, wb, pitch);
            if (x >= wb || y >= hb) continue;
            Buffer.BlockCopy(tiled, t * pitch, linear, (y * wb + x) * pitch, pitch);
        }
        return linear;
    }

    /// <summary>
    /// Swaps every byte pair in place.
    /// </summary>
    public static void Swap16(byte[] data)
    {
        // An odd trailing byte is left untouched.
        for (var i = 0; i + 1 < data.Length; i += 2)
            (data[i], data[i + 1]) = (data[i + 1], data[i]);
    }
}
