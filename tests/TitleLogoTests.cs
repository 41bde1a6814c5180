/*
 * Builds a minimal big-endian UE3 package holding four DXT5 textures. Three are tiled,
 * byte-swapped surfaces, and one is LZO-compressed bulk data read from a data file. The package
 * goes into a scratch game folder as fe_mm.xxx. The tests check that TitleLogo.Extract joins the
 * four pieces into one RGBA image, decoding DXT5 and undoing the tiling. They also check that
 * CachedPng writes those same pixels as a PNG and reuses the file until the package's stamp
 * changes.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using DradeVan.Core;

namespace DradeVan.Tests;

public class TitleLogoTests
{
    /// <summary>
    /// Export i is named Pieces[i], and piece 3, mm_start_I2F, is the one stored compressed.
    /// </summary>
    private static readonly string[] Pieces = ["mm_start_I2E", "mm_start_I2D", "mm_start_I2C", "mm_start_I2F"];

    /// <summary>
    /// A 32x32 DXT5 texture as the console stores it: 32x32 blocks of tiled surface, 16-bit
    /// byte-swapped. Block t (in tiled order) is a solid colour (t * 37 + piece * 1000) in RGB565.
    /// Piece 0's first block, which tiling leaves at (0,0), uses every palette step instead.
    /// </summary>
    private static byte[] Surface(int piece)
    {
        var surface = new byte[1024 * 16];
        for (var t = 0; t < 1024; t++)
        {
            // ushort is wide enough here: the largest value used, t = 1023 in piece 2, is 37851 +
            // 2000 = 39851.
            var c = (ushort)(t * 37 + piece * 1000);
            // Solid blocks have alpha 255 with every alpha index 0, and equal colour endpoints, so
            // any colour index gives the same colour. The palette block pairs alpha endpoints 255
            // and 0 with RGB565 endpoints 0xF800 (red) and 0x001F (blue).
            byte[] block = piece == 0 && t == 0
                ? [255, 0, 0xD0, 0x03, 0, 0, 0, 0, 0x00, 0xF8, 0x1F, 0x00, 0x78, 0, 0, 0]
                : [255, 0, 0, 0, 0, 0, 0, 0, (byte)c, (byte)(c >> 8), (byte)c, (byte)(c >> 8), (byte)t, (byte)(t * 7), 0, 0];
            // Swaps each byte pair, because the console stores the surface as 16-bit big-endian
            // words.
            for (var i = 0; i < 16; i += 2)
                (surface[t * 16 + i], surface[t * 16 + i + 1]) = (block[i + 1], block[i]);
        }
        return surface;
    }

    /// <summary>
    /// An FName is a name-table index followed by a zero number. An FString is a length that counts
    /// the closing NUL, followed by the Latin-1 bytes.
    /// </summary>
    private sealed class BigEndian : MemoryStream
    {
        public void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); Write(b); }
        public void FName(int index) { I32(index); I32(0); }
        public void FString(string s) { I32(s.Length + 1); Write(Encoding.Latin1.GetBytes(s + "\0")); }
    }

    /// <summary>
    /// fe_mm.xxx: a UE3 package with the four logo pieces as Texture2D exports; piece 3's bulk
    /// data is liblzo2's LZO1X output in two 8 KiB chunks (data/mm_start_I2F.lzo).
    /// </summary>
    private static byte[] Package()
    {
        // Index 0 is None, 1 Texture2D, 2 SizeX, 3 SizeY, 4 Format, 5 IntProperty, 6 ByteProperty,
        // 7 Core, 8 Class, and 9 onward are the pieces.
        string[] names = ["None", "Texture2D", "SizeX", "SizeY", "Format", "IntProperty", "ByteProperty", "Core", "Class", .. Pieces];
        var serials = Pieces.Select((_, piece) =>
        {
            var s = new BigEndian();
            s.I32(0);
            foreach (var size in new[] { 2, 3 })
            {
                // A tagged IntProperty: name, type, size 4, array index 0, then the value 32.
                s.FName(size); s.FName(5); s.I32(4); s.I32(0); s.I32(32);
            }
            // Format is a one-byte ByteProperty with the value 7, and None ends the property list.
            s.FName(4); s.FName(6); s.I32(1); s.I32(0); s.WriteByte(7);
            s.FName(0);
            s.Write(new byte[16]);
            var bulk = piece == 3 ? File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "mm_start_I2F.lzo")) : Surface(piece);
            // The bulk header gives the byte length twice, and the bytes follow.
            s.I32(1); s.I32(0); s.I32(bulk.Length); s.I32(bulk.Length); s.I32(0);
            s.Write(bulk);
            return s.ToArray();
        }).ToArray();

        var p = new BigEndian();
        p.Write([0x9E, 0x2A, 0x83, 0xC1, 0, 1, 0, 0]);
        p.I32(0); p.I32(0); p.I32(0); p.I32(0); p.I32(0);
        // The name, export and import counts and offsets are not known yet, so their 24 bytes are
        // reserved here and filled in at the end.
        var counts = p.Position;
        p.Write(new byte[24 + 16]);
        p.I32(0); p.I32(0); p.I32(0); p.I32(0); p.I32(0);

        var nameOffset = (int)p.Position;
        foreach (var name in names) { p.FString(name); p.Write(new byte[8]); }
        var importOffset = (int)p.Position;
        p.FName(7); p.FName(8); p.I32(0); p.FName(1);
        var exportOffset = (int)p.Position;
        // Each export entry is 68 bytes as written below, so the export data starts right after
        // the four entries.
        var serialOffset = exportOffset + 68 * Pieces.Length;
        for (var i = 0; i < Pieces.Length; i++)
        {
            // Class index -1 refers to the single import, which names Texture2D in package Core.
            p.I32(-1); p.I32(0); p.I32(0); p.FName(9 + i); p.I32(0); p.Write(new byte[8]);
            p.I32(serials[i].Length); p.I32(serialOffset); p.I32(0); p.I32(0); p.I32(0); p.Write(new byte[16]);
            serialOffset += serials[i].Length;
        }
        foreach (var serial in serials) p.Write(serial);

        p.Position = counts;
        // Fills in the reserved bytes with name count and offset, export count and offset, then
        // import count and offset.
        foreach (var v in new[] { names.Length, nameOffset, Pieces.Length, exportOffset, 1, importOffset }) p.I32(v);
        return p.ToArray();
    }

    private static string GameWithLogo()
    {
        var folder = Scratch.GameFolder();
        File.WriteAllBytes(Path.Combine(folder, "LANVARENGame", "CookedXenon", "fe_mm.xxx"), Package());
        return folder;
    }

    /// <summary>
    /// Returns the four RGBA bytes of pixel (x, y) from the row-major output.
    /// </summary>
    private static byte[] Pixel(byte[] rgba, int x, int y) => rgba.AsSpan((y * TitleLogo.Width + x) * 4, 4).ToArray();

    [Fact]
    public void ExtractDrawsTheFourPiecesUntiled()
    {
        using var files = GameFiles.Open(GameWithLogo())!;
        var rgba = TitleLogo.Extract(files)!;

        Assert.Equal(TitleLogo.Width * TitleLogo.Height * 4, rgba.Length);
        // Piece 0's palette block: endpoints, the thirds between them, the alpha steps.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(rgba, 0, 0));
        // Pixel 1 takes colour index 2, which is two thirds red, and alpha index 2, (6 × 255) / 7
        // = 218. Pixel 2 takes alpha index 7, 255 / 7 = 36.
        Assert.Equal(new byte[] { 170, 0, 85, 218 }, Pixel(rgba, 1, 0));
        Assert.Equal(new byte[] { 85, 0, 170, 36 }, Pixel(rgba, 2, 0));
        Assert.Equal(new byte[] { 0, 0, 255, 0 }, Pixel(rgba, 3, 0));
        // Solid blocks where Xenos tiling puts them: tiled block 2 is at block (1,0), 338 at
        // (3,6), 98 at (5,2), 371 at (7,7).
        Assert.Equal(new byte[] { 8, 0, 214, 255 }, Pixel(rgba, 0 + 4, 512 + 1));
        Assert.Equal(new byte[] { 49, 154, 16, 255 }, Pixel(rgba, 512 + 13, 24 + 2));
        Assert.Equal(new byte[] { 24, 60, 16, 255 }, Pixel(rgba, 512 + 20, 512 + 8));
        Assert.Equal(new byte[] { 66, 40, 189, 255 }, Pixel(rgba, 512 + 31, 543));
        // Pixel (100, 100) is drawn by no piece and stays all zero.
        Assert.Equal(new byte[4], Pixel(rgba, 100, 100));
    }

    [Fact]
    public void CachedPngIsWrittenAndReusedWhileTheStampHolds()
    {
        var folder = GameWithLogo();
        var png = TitleLogo.CachedPng(folder)!;

        // The PNG holds the extracted pixels: 8-bit RGBA rows, each with filter byte 0.
        var file = File.ReadAllBytes(png);
        // The 8-byte signature and IHDR's length and type put width and height at bytes 16 and 20.
        // IHDR ends with its CRC at byte 33, so the next chunk's length sits at 33 and its type at
        // 37.
        Assert.Equal((TitleLogo.Width, TitleLogo.Height), (BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(20))));
        var idatLength = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(33));
        Assert.Equal("IDAT", Encoding.ASCII.GetString(file, 37, 4));
        using var rows = new MemoryStream();
        using (var zlib = new ZLibStream(new MemoryStream(file, 41, idatLength), CompressionMode.Decompress))
            zlib.CopyTo(rows);
        var raw = rows.ToArray();
        using var files = GameFiles.Open(folder)!;
        var rgba = TitleLogo.Extract(files)!;
        // Each row is a filter byte followed by Width × 4 bytes, so row 3 starts at (1 + Width ×
        // 4) × 3.
        Assert.Equal(0, raw[(1 + TitleLogo.Width * 4) * 3]);
        Assert.Equal(rgba.AsSpan(TitleLogo.Width * 4 * 3, TitleLogo.Width * 4).ToArray(),
            raw.AsSpan((1 + TitleLogo.Width * 4) * 3 + 1, TitleLogo.Width * 4).ToArray());

        // Reused while the source is unchanged; the package changing makes it extract again.
        File.WriteAllText(png, "kept");
        Assert.Equal(png, TitleLogo.CachedPng(folder));
        Assert.Equal("kept", File.ReadAllText(png));
        // Appending a byte changes the package's stamp, so the PNG is written again with the same
        // pixels as before.
        File.AppendAllText(Path.Combine(folder, "LANVARENGame", "CookedXenon", "fe_mm.xxx"), "x");
        Assert.Equal(png, TitleLogo.CachedPng(folder));
        Assert.Equal(file, File.ReadAllBytes(png));

        // A game folder without fe_mm.xxx gives no PNG.
        Assert.Null(TitleLogo.CachedPng(Scratch.GameFolder()));
    }
}
