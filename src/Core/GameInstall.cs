using System.Security.Cryptography;

namespace DradeVan.Core;

public enum GameFolderStatus
{
    /// <summary>Nothing chosen yet, or the path doesn't exist.</summary>
    Missing,
    NotAGameFolder,
    /// <summary>Looks like the game folder, but not the version the build was made from.</summary>
    UnknownVersion,
    /// <summary>The exact default.xex the recomp build was made from.</summary>
    Verified,
}

/// <summary>
/// Finding and validating the game on disk.
/// </summary>
/// <remarks>
/// The launcher ships without the game. Someone with a retail disc copies the folder off
/// it (or mounts the .iso and copies that) and points the launcher at it — the game still
/// has to come from your own disc.
/// </remarks>
public static class GameInstall
{
    /// <summary>
    /// default.xex from the disc the recomp source tree validates against. The generated
    /// source (and so the recompiled exe) is built from exactly this file.
    /// </summary>
    public const string KnownXexMd5 = "b94f2c9cf46b9afffe05cfb0a1e24fb6";

    public const string GameExeName = "lanvaren_impact.exe";

    /// <summary>
    /// Whether a game folder is usable. A different default.xex may still run, so that's
    /// surfaced as a warning.
    /// </summary>
    public static GameFolderStatus CheckGameFolder(string? path, out string detail)
    {
        GameFiles? files;
        try
        {
            // Null or a nonexistent path gives null here and ends up Missing. A file that isn't a
            // disc image throws.
            files = GameFiles.Open(path);
        }
        catch (System.IO.InvalidDataException e)
        {
            detail = e.Message;
            return GameFolderStatus.NotAGameFolder;
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            detail = "The disc image couldn't be read: " + e.Message;
            return GameFolderStatus.NotAGameFolder;
        }

        if (files is null)
        {
            detail = "Choose the game folder (the one with default.xex) or a disc image (.iso).";
            return GameFolderStatus.Missing;
        }

        // The .iso handle stays open only for these checks.
        using (files)
        {
            var noun = files.IsDiscImage ? "disc image" : "folder";
            var xex = files.ReadAllBytes("default.xex");
            // Both are required. default.xex alone, without LANVARENGame, is rejected.
            if (xex is null || !files.DirectoryExists("LANVARENGame"))
            {
                detail = $"This {noun} has no default.xex and LANVARENGame folder.";
                return GameFolderStatus.NotAGameFolder;
            }

            var hash = Convert.ToHexStringLower(MD5.HashData(xex));
            // Only the exact file is Verified. Any other hash is a warning, not a rejection.
            if (!string.Equals(hash, KnownXexMd5, StringComparison.OrdinalIgnoreCase))
            {
                detail = $"This {noun}'s default.xex is a different version than the recomp was built from; it may not run.";
                return GameFolderStatus.UnknownVersion;
            }

            detail = files.IsDiscImage ? "Disc image verified." : "Game files verified.";
            return GameFolderStatus.Verified;
        }
    }

    /// <summary>Whether a game path points at a file (an .iso) rather than an extracted folder.</summary>
    public static bool IsDiscImage(string? path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path);

    /// <summary>
    /// The game exe: the configured path, the one next to the launcher, or a locally built
    /// one under out\build\release in an ancestor folder.
    /// </summary>
    /// <param name="configured">The launcher.json hint; only checked if it exists.</param>
    public static string? FindGameExe(string? configured)
    {
        var candidates = new List<string>();
        // Order sets priority: the configured path, then next to the launcher, then the nearest
        // ancestor's build output.
        if (!string.IsNullOrWhiteSpace(configured))
            candidates.Add(configured);

        // Next to the launcher (portable drive layout)...
        var dir = AppContext.BaseDirectory;
        candidates.Add(Path.Combine(dir, GameExeName));

        // ...or the repository layout: the launcher lives inside the recomp project, so the
        // locally built game is out/build/release/lanvaren_impact.exe in an ancestor folder.
        for (string? ancestor = dir; ancestor is not null; ancestor = Path.GetDirectoryName(ancestor))
            candidates.Add(Path.Combine(ancestor, "out", "build", "release", GameExeName));

        // A relative configured path resolves against the current directory.
        return candidates.FirstOrDefault(File.Exists) is { } hit ? Path.GetFullPath(hit) : null;
    }

    /// <summary>The usual place the game's disc lives, guessed from this program's location.</summary>
    public static string? GuessGameFolder()
    {
        try
        {
            var dir = AppContext.BaseDirectory;

            // A game image next to the copy wins over a game folder.
            var images = Directory.GetFiles(dir, "*.iso");
            // Exactly one match is required. Two images or two game folders are ambiguous, so
            // nothing is guessed.
            if (images.Length == 1)
                return images[0];

            var hit = Array.FindAll(Directory.GetDirectories(dir),
                d => File.Exists(Path.Combine(d, "default.xex")));
            if (hit.Length == 1)
                return hit[0];
        }
        catch (Exception)
        {
            // Drive missing or unreadable — the picker just won't be preselected.
        }

        return null;
    }

    /// <summary>
    /// A splash bitmap from the game files for the launcher's background, with its path
    /// inside the game files.
    /// </summary>
    public static (byte[] Data, string Name)? ReadKeyArt(string? gamePath)
    {
        try
        {
            // This opens its own view of the files. Any failure, including a file that isn't a
            // disc image, just means no art.
            using var files = GameFiles.Open(gamePath);
            if (files is null) return null;

            // LANVAREN_Load first; the locker-room splash is the fallback.
            foreach (var name in new[] { "Splash/LANVAREN_Load.bmp", "Splash/Splash_Story_Locker_Room.bmp" })
            {
                var data = files.ReadAllBytes(name);
                if (data is not null)
                    return (data, name);
            }
        }
        catch (Exception)
        {
        }

        return null;
    }
}
