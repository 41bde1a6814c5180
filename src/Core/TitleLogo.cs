namespace DradeVan.Core;

/// <summary>
/// The front-end menu's logo, rendered as an image for the launcher header.
/// The logo isn't one texture: it's four pieces laid out as a 2x2 grid inside
/// a 1024x544 slot.
/// </summary>
public static class TitleLogo
{
    public const int Width = 1024;
    public const int Height = 544;

    private const string Package = "LANVARENGame/CookedXenon/fe_mm.xxx";

    // Where each piece sits in the 1024x544 slot.
    private static readonly (string Name, int X, int Y)[] Pieces =
    [
        ("mm_start_I2E", 0, 0),
        ("mm_start_I2D", 512, 0),
        ("mm_start_I2C", 0, 512),
        ("mm_start_I2F", 512, 512),
    ];

    /// <summary>RGBA8888, <see cref="Width"/> x <see cref="Height"/>.</summary>
    public static byte[]? Extract(GameFiles files)
    {
        // Any parse or decode failure falls through to the catch and yields null rather than a
        // partial canvas.
        try
        {
            var file = files.ReadAllBytes(Package);
            if (file is null) return null;

            var package = new Ue3Package(file);
            var canvas = new byte[Width * Height * 4];
            foreach (var (name, x0, y0) in Pieces)
            {
                // Each piece keeps its own size. Rows past Height and columns past Width - x0 are
                // clipped. For example, a 512-row piece at y0 = 512 keeps only 32 rows.
                var (w, h, rgba) = package.ReadDxt5Texture(name);
                for (var y = 0; y < h; y++)
                {
                    if (y0 + y >= Height) break;
                    Buffer.BlockCopy(rgba, y * w * 4,
                        canvas, ((y0 + y) * Width + x0) * 4, Math.Min(w, Width - x0) * 4);
                }
            }
            return canvas;
        }
        catch (Exception)
        {
            return null;  // a launcher with no logo is still a launcher
        }
    }

    /// <summary>
    /// Extracts the logo to a cache folder next to the launcher, returning the
    /// PNG's path. The cache is keyed on the source file's stamp, so repeat
    /// launches reuse it without re-parsing the package.
    /// </summary>
    public static string? CachedPng(string? gamePath)
    {
        var cacheDir = Path.Combine(AppContext.BaseDirectory, "cache");
        var png = Path.Combine(cacheDir, "title-logo.png");
        var stampFile = png + ".source";

        try
        {
            using var files = GameFiles.Open(gamePath);
            var source = files?.Stamp(Package);
            // A using variable may hold null, so disposal is skipped safely when no game files
            // open.
            if (files is null || source is null) return null;

            // Reuse needs both files and a stamp equal to the source's current stamp. Any mismatch
            // re-extracts and overwrites both.
            if (File.Exists(png) && File.Exists(stampFile) && File.ReadAllText(stampFile) == source)
                return png;

            var rgba = Extract(files);
            if (rgba is null) return null;

            Directory.CreateDirectory(cacheDir);
            PngWriter.Write(png, rgba, Width, Height);
            File.WriteAllText(stampFile, source);
            return png;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
