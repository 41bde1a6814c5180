using DradeVan.Core;

namespace DradeVan.Tests;

/// <summary>The game session through the game stand-in, and the graphics cards through the DXGI one.</summary>
public class GameRunnerTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every run is told to last one second; the
    /// duration check relies on this.
    /// </summary>
    public GameRunnerTests() => Environment.SetEnvironmentVariable("LANVAREN_STANDIN_SECONDS", "1");

    [Fact]
    public async Task CleanSessionReachesTheGameWithItsDataRoot()
    {
        var exe = Scratch.GameExe();
        var game = Scratch.GameFolder(name: "game with spaces");
        var session = await GameRunner.RunAsync(exe, game);

        Assert.Equal((0, false), (session.ExitCode, session.Crashed));
        Assert.True(session.Duration >= TimeSpan.FromSeconds(1));
        Assert.Contains($"game_data_root={game}\n", File.ReadAllText(Path.Combine(GameRunner.LogsFolder(exe), "lanvaren_impact.log")));
    }

    [Fact]
    public async Task CrashLogWrittenSinceTheLaunchIsACrash()
    {
        var exe = Scratch.GameExe();
        // Given an empty folder instead of game files, the run is expected to leave a crash log
        // written after the launch.
        var session = await GameRunner.RunAsync(exe, Scratch.Folder());
        Assert.True(session.Crashed);
        Assert.Equal(Path.Combine(Path.GetDirectoryName(exe)!, "logs"), session.LogsFolder);
    }

    [Fact]
    public async Task CrashLogFromAnEarlierSessionIsNoCrash()
    {
        var exe = Scratch.GameExe();
        var crashLog = Path.Combine(GameRunner.LogsFolder(exe), "lanvaren_impact_crash.log");
        Directory.CreateDirectory(GameRunner.LogsFolder(exe));
        File.WriteAllText(crashLog, "fatal: last week");
        // Backdated a week so that it predates the launch; being present is not enough to count as
        // a crash.
        File.SetLastWriteTime(crashLog, DateTime.Now.AddDays(-7));

        Assert.False((await GameRunner.RunAsync(exe, Scratch.GameFolder())).Crashed);
    }

    [Fact]
    public async Task OpenFolderCreatesItAndStartsExplorer()
    {
        var output = Path.Combine(Scratch.Folder(), "explorer.txt");
        Environment.SetEnvironmentVariable("EXPLORER_STANDIN_OUT", output);
        var logs = Path.Combine(Scratch.Folder(), "some logs");

        GameRunner.OpenFolder(logs);
        Assert.True(Directory.Exists(logs));
        // The stand-in's first line, once written, ends in a newline.
        for (var waited = 0; !(File.Exists(output) && File.ReadAllText(output).Contains('\n')) && waited < 10000; waited += 50)
            await Task.Delay(50);
        Assert.StartsWith($"explorer stand-in: opening {logs}\n", File.ReadAllText(output));
    }

    [Fact]
    public void GraphicsCardsLeaveTheSoftwareAdapterOut()
    {
        // 8UL << 30 is 8 GiB and 512UL << 20 is 512 MiB. The cards keep their enumeration indices
        // 0 and 2, and no card has index 1.
        Assert.Equal([new GpuInfo(0, "Stand-in Graphics 8GB", 8UL << 30), new GpuInfo(2, "Stand-in Graphics 512MB", 512UL << 20)],
            GpuList.Enumerate());
    }
}
