/*
 * Tests GameFiles, which reads the game's files either from a folder or from an Xbox 360 disc
 * image that Scratch.WriteIso builds, and the GameInstall checks that use it. In an image, a path
 * may use either slash, a leading slash or any letter case and still find its entry, and a path
 * that finds nothing gives null. Stamps differ between files and change when a file changes.
 * CheckGameFolder sorts a path into a status with a note, and ReadKeyArt picks a splash bitmap
 * from whichever source it is given.
 */
using System.Text;
using DradeVan.Core;

namespace DradeVan.Tests;

public class GameFilesTests
{
    private static byte[] Bytes(string text) => Encoding.ASCII.GetBytes(text);

    /// <summary>
    /// Builds an image in a new scratch folder from slash-separated paths mapped to their contents,
    /// and returns the image's path.
    /// </summary>
    private static string Iso(Dictionary<string, byte[]> files)
    {
        var path = Path.Combine(Scratch.Folder(), "game.iso");
        Scratch.WriteIso(path, files);
        return path;
    }

    [Fact]
    public void DiscImageListsNestedFilesInAnyCase()
    {
        // 5000 random bytes fill (5000 + 2047) / 2048 = 3 sectors, so reading this file must run
        // across sector boundaries.
        var big = new byte[5000];
        Random.Shared.NextBytes(big);
        var iso = Iso(new()
        {
            ["default.xex"] = Bytes("XEX2"),
            ["LANVARENGame/CookedXenon/fe_mm.xxx"] = big,
            ["LANVARENGame/Config/a.ini"] = Bytes("a"),
            ["Splash/LANVAREN_Load.bmp"] = Bytes("BM"),
            ["Splash/Other.bmp"] = Bytes("other"),
            ["zz.txt"] = Bytes("last"),
        });

        using var files = GameFiles.Open(iso)!;
        Assert.True(files.IsDiscImage);
        // Backslashes, lower case and an upper-case name all find the file stored as
        // LANVARENGame/CookedXenon/fe_mm.xxx.
        Assert.Equal(big, files.ReadAllBytes("lanvarengame\\cookedxenon\\FE_MM.XXX"));
        // zz.txt sorts last of the four root entries, so it is the deepest record in the root
        // table's tree, two right links down.
        Assert.Equal(Bytes("last"), files.ReadAllBytes("/zz.txt"));
        Assert.Equal(Bytes("XEX2"), files.ReadAllBytes("DEFAULT.XEX"));
        Assert.Equal(Bytes("other"), files.ReadAllBytes("Splash/Other.bmp"));
        Assert.True(files.DirectoryExists("LANVARENGame/Config"));
        // A directory is not a file, and a path that goes through a file finds nothing.
        Assert.False(files.FileExists("LANVARENGame/Config"));
        Assert.True(files.FileExists("splash/lanvaren_load.bmp"));
        Assert.Null(files.ReadAllBytes("Splash/Missing.bmp"));
        Assert.Null(files.ReadAllBytes("default.xex/inside"));
        // An empty path is not taken as the root directory.
        Assert.False(files.DirectoryExists(""));

        // Two different files in the image get different stamps, and a directory gets none.
        var stamp = files.Stamp("LANVARENGame/CookedXenon/fe_mm.xxx");
        Assert.NotNull(stamp);
        Assert.NotEqual(stamp, files.Stamp("Splash/Other.bmp"));
        Assert.Null(files.Stamp("Splash"));
    }

    [Fact]
    public void FolderStampChangesWithTheFile()
    {
        var folder = Scratch.GameFolder();
        var file = Path.Combine(folder, "Splash", "x.bmp");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "one");
        using var files = GameFiles.Open(folder)!;
        var before = files.Stamp("Splash/x.bmp");
        // The stamp is taken again after the file is rewritten with different content, and it must
        // differ.
        File.WriteAllText(file, "three");
        Assert.NotEqual(before, files.Stamp("Splash/x.bmp"));
        Assert.Null(files.Stamp("Splash/y.bmp"));
    }

    [Fact]
    public void CheckGameFolderOnFoldersAndImages()
    {
        // Both null and a path that does not exist count as Missing.
        Assert.Equal(GameFolderStatus.Missing, GameInstall.CheckGameFolder(null, out _));
        Assert.Equal(GameFolderStatus.Missing, GameInstall.CheckGameFolder("/nonexistent/lanvaren", out _));

        // Scratch.GameFolder has a default.xex that is not the known one, so a folder that is
        // otherwise well formed rates UnknownVersion.
        Assert.Equal(GameFolderStatus.UnknownVersion, GameInstall.CheckGameFolder(Scratch.GameFolder(), out var note));
        Assert.Contains("folder", note);

        var xexOnly = Scratch.Folder();
        File.WriteAllText(Path.Combine(xexOnly, "default.xex"), "XEX2");
        // default.xex without LANVARENGame is not a game folder.
        Assert.Equal(GameFolderStatus.NotAGameFolder, GameInstall.CheckGameFolder(xexOnly, out _));

        var notAnImage = Path.Combine(Scratch.Folder(), "notes.iso");
        File.WriteAllText(notAnImage, "just text");
        // A .iso that lacks the disc header is rejected, with a note saying so.
        Assert.Equal(GameFolderStatus.NotAGameFolder, GameInstall.CheckGameFolder(notAnImage, out note));
        Assert.Contains("isn't an Xbox 360 disc image", note);

        var iso = Iso(new() { ["default.xex"] = Bytes("XEX2"), ["LANVARENGame/x.upk"] = Bytes("x") });
        // An image holding default.xex and LANVARENGame is accepted as a folder would be, and its
        // note names the disc image. An image with default.xex alone is not accepted.
        Assert.Equal(GameFolderStatus.UnknownVersion, GameInstall.CheckGameFolder(iso, out note));
        Assert.Contains("disc image", note);
        Assert.Equal(GameFolderStatus.NotAGameFolder,
            GameInstall.CheckGameFolder(Iso(new() { ["default.xex"] = Bytes("XEX2") }), out _));
    }

    [Fact]
    public void KeyArtFromFolderAndImageWithFallback()
    {
        var folder = Scratch.GameFolder();
        Directory.CreateDirectory(Path.Combine(folder, "Splash"));
        File.WriteAllText(Path.Combine(folder, "Splash", "Splash_Story_Locker_Room.bmp"), "locker");
        // With only the locker-room splash present, that file is chosen, and its name comes back
        // with a forward slash.
        var art = GameInstall.ReadKeyArt(folder);
        Assert.Equal(("Splash/Splash_Story_Locker_Room.bmp", "locker"), (art!.Value.Name, Encoding.ASCII.GetString(art.Value.Data)));

        var iso = Iso(new()
        {
            ["Splash/LANVAREN_Load.bmp"] = Bytes("load"),
            ["Splash/Splash_Story_Locker_Room.bmp"] = Bytes("locker"),
        });
        // With both bitmaps in the image, the load-screen one is chosen over the locker-room one.
        art = GameInstall.ReadKeyArt(iso);
        Assert.Equal(("Splash/LANVAREN_Load.bmp", "load"), (art!.Value.Name, Encoding.ASCII.GetString(art.Value.Data)));

        // A game folder with no Splash bitmaps gives no key art.
        Assert.Null(GameInstall.ReadKeyArt(Scratch.GameFolder()));
    }
}
