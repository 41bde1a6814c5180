/*
 * Starts the built launcher as a child process with --self-test and checks the exit code and the
 * text report it leaves beside itself. The saved launcher.json supplies the game exe, and the game
 * folder comes from the command line. Dispose deletes the report and launcher.json.
 */
using System.Diagnostics;
using DradeVan.Core;

namespace DradeVan.Tests;

/// <summary>The launcher started as a process with --self-test, as a user starts it.</summary>
public class SelfTestTests : IDisposable
{
    private static readonly string Report = Path.Combine(AppContext.BaseDirectory, "launcher-selftest.txt");

    public void Dispose()
    {
        File.Delete(Report);
        File.Delete(Path.Combine(AppContext.BaseDirectory, "launcher.json"));
    }

    private static int Run(params string[] args)
    {
        // Blocks until the launcher exits, then returns its exit code.
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LANVARENImpactLauncher"), args);
        using var process = Process.Start(info)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void WritesTheReportAndExitsZeroWithGameFiles()
    {
        var exe = Scratch.GameExe();
        new LauncherState { GameExe = exe }.Save();
        var game = Scratch.GameFolder();
        Directory.CreateDirectory(Path.Combine(game, "Splash"));
        // The key art line reports this file together with its 2-byte size.
        File.WriteAllText(Path.Combine(game, "Splash", "LANVAREN_Load.bmp"), "BM");

        Assert.Equal(0, Run("--self-test", game));
        var report = File.ReadAllText(Report);
        Assert.Contains($"game folder : {game}\n", report);
        Assert.Contains("folder check: UnknownVersion - ", report);
        Assert.Contains($"game exe    : {exe}\n", report);
        Assert.Contains("key art     : Splash/LANVAREN_Load.bmp (2 bytes)", report);
        // The scratch folder has no fe_mm.xxx, so the logo cannot be extracted, yet the run is
        // still expected to exit 0.
        Assert.Contains("title logo  : (could not extract)", report);
        Assert.Contains("gpu 2       : Stand-in Graphics 512MB (512 MB)", report);
        Assert.Contains($"config      : {Path.Combine(Path.GetDirectoryName(exe)!, GameConfig.FileName)}", report);
    }

    [Fact]
    public void ExitsOneWithNoGameFilesChosen()
    {
        new LauncherState { GameExe = Scratch.GameExe() }.Save();
        // With no folder argument and none saved, the report says none and the exit code is 1.
        Assert.Equal(1, Run("--self-test"));
        Assert.Contains("game folder : (none)", File.ReadAllText(Report));
    }
}
