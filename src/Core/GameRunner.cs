/*
 * Launches the game executable with its data folder passed as --game_data_root, then samples every
 * half second whether the game owns the foreground window until it exits. After exit, a crash is
 * reported only if a non-empty crash log in the game's logs folder was written since launch. The
 * result bundles exit code, elapsed time, that crash flag, the logs folder and the last foreground
 * sample.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DradeVan.Core;

// What the launch produced. Crashed is read from the game's own "lanvaren_impact_crash.log"
// rather than from the exit code.
public sealed record SessionResult(
    int ExitCode, TimeSpan Duration, bool Crashed, string LogsFolder, bool WasForeground);

public static class GameRunner
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    // Keyed to the game's own path, so each install is checked against its own logs.
    public static string LogsFolder(string gameExe) =>
        Path.Combine(Path.GetDirectoryName(gameExe)!, "logs");

    public static async Task<SessionResult> RunAsync(string gameExe, string gamePath)
    {
        var logs = LogsFolder(gameExe);
        var crashLog = Path.Combine(logs, "lanvaren_impact_crash.log");
        // Taken before the process starts, so a crash log left over from an earlier session, with
        // an older write time, is not counted as this session's crash.
        var started = DateTime.Now;

        var info = new ProcessStartInfo(gameExe)
        {
            WorkingDirectory = Path.GetDirectoryName(gameExe)!,
            UseShellExecute = false,
        };
        info.ArgumentList.Add($"--game_data_root={gamePath}");

        var process = Process.Start(info) ?? throw new InvalidOperationException("The game did not start.");
        // Stays true if the game exits within the first 500 ms, since the loop body then never
        // runs.
        var wasForeground = true;
        try
        {
            var exited = process.WaitForExitAsync();
            // Each pass waits at most 500 ms for exit; every sample overwrites the last, so the
            // value returned reflects roughly the final half second before exit.
            while (await Task.WhenAny(exited, Task.Delay(500)) != exited)
            {
                wasForeground = ForegroundProcessId() == (uint)process.Id;
            }

            // All three checks must hold: the file exists, is non-empty, and was last written at
            // or after the launch time.
            var crashed = File.Exists(crashLog)
                          && new FileInfo(crashLog).Length > 0
                          && File.GetLastWriteTime(crashLog) >= started;
            return new SessionResult(process.ExitCode, DateTime.Now - started, crashed, logs, wasForeground);
        }
        finally
        {
            process.Dispose();
        }
    }

    public static void OpenFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        // The quotes keep a folder path containing spaces as a single argument to Explorer.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }

    private static uint ForegroundProcessId()
    {
        var window = GetForegroundWindow();
        // With no foreground window this returns 0, so the sample counts as the game not being in
        // front.
        if (window == nint.Zero)
            return 0;
        GetWindowThreadProcessId(window, out var processId);
        return processId;
    }
}
