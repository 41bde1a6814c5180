/*
 * Tests what the launcher keeps in, or finds in, the folder it runs from, which is the test output
 * folder here. Because every test shares that folder, Dispose deletes each file and folder the
 * tests may have put there.
 */
using DradeVan.Core;

namespace DradeVan.Tests;

/// <summary>What the launcher keeps or looks for beside itself (the test output folder).</summary>
public class LauncherFilesTests : IDisposable
{
    private static string Beside(string name) => Path.Combine(AppContext.BaseDirectory, name);

    public void Dispose()
    {
        foreach (var name in new[] { "launcher.json", GameInstall.GameExeName, "a.iso", "b.iso" })
            File.Delete(Beside(name));
        foreach (var name in new[] { "game1", "game2" })
            if (Directory.Exists(Beside(name))) Directory.Delete(Beside(name), true);
    }

    [Fact]
    public void StateSurvivesSaveAndLoadAndADamagedFileIsNothingKnown()
    {
        var played = new DateTime(2026, 12, 1, 20, 30, 0);
        new LauncherState { GameFolder = "/games/lanvaren", LastPlayed = played }.Save();
        var state = LauncherState.Load();
        Assert.Equal(("/games/lanvaren", played, (string?)null), (state.GameFolder, state.LastPlayed, state.GameExe));

        // A truncated JSON file loads as an empty state instead of throwing.
        File.WriteAllText(Beside("launcher.json"), "{ \"GameFolder\": ");
        state = LauncherState.Load();
        Assert.Null(state.GameFolder);
        Assert.Null(state.LastPlayed);
    }

    [Fact]
    public void FindGameExePrefersTheHintThenTheCopyBesideTheLauncher()
    {
        var hint = Scratch.GameExe();
        File.WriteAllText(Beside(GameInstall.GameExeName), "");
        // The hint wins while it exists, and a hint that does not exist falls back to the copy
        // beside the launcher.
        Assert.Equal(hint, GameInstall.FindGameExe(hint));
        Assert.Equal(Beside(GameInstall.GameExeName), GameInstall.FindGameExe("/nonexistent/lanvaren_impact.exe"));
    }

    [Fact]
    public void GuessesOnlyASingleImageOrGameFolder()
    {
        // A single game folder is guessed, and a single .iso added beside it is guessed instead.
        Scratch.GameFolder(AppContext.BaseDirectory, "game1");
        Assert.Equal(Beside("game1"), GameInstall.GuessGameFolder());
        File.WriteAllText(Beside("a.iso"), "");
        Assert.Equal(Beside("a.iso"), GameInstall.GuessGameFolder());

        // Two images rule out guessing an image, so the single folder is guessed again. A second
        // folder then leaves nothing to guess.
        File.WriteAllText(Beside("b.iso"), "");
        Assert.Equal(Beside("game1"), GameInstall.GuessGameFolder());
        Scratch.GameFolder(AppContext.BaseDirectory, "game2");
        Assert.Null(GameInstall.GuessGameFolder());
    }
}
