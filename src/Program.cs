using Avalonia;
using System.Text;
using DradeVan.Core;

namespace DradeVan;

internal static class Program
{
    /// <summary>
    /// Avalonia's Windows backend uses COM for the clipboard, drag and drop and file dialogs, and
    /// COM needs a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Diagnostic mode: run the same checks the window uses, write what it found,
        // and exit. Lets the core logic be verified without a display.
        var selfTest = Array.IndexOf(args, "--self-test");
        // The argument after the flag, if any, is the game path. Without one, the saved folder and
        // then the guessed one are used.
        if (selfTest >= 0)
            return SelfTest(selfTest + 1 < args.Length ? args[selfTest + 1] : null);

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();

    private static int SelfTest(string? gamePath)
    {
        var report = new StringBuilder();
        var state = LauncherState.Load();
        // The path is a folder or an .iso file, and may be null. Every check below accepts null.
        var folder = gamePath ?? state.GameFolder ?? GameInstall.GuessGameFolder();
        var exe = GameInstall.FindGameExe(state.GameExe);

        var status = GameInstall.CheckGameFolder(folder, out var detail);
        report.AppendLine($"game folder : {folder ?? "(none)"}");
        report.AppendLine($"folder check: {status} - {detail}");
        report.AppendLine($"game exe    : {exe ?? "(not found)"}");
        var art = GameInstall.ReadKeyArt(folder);
        report.AppendLine($"source      : {(GameInstall.IsDiscImage(folder) ? "disc image" : Directory.Exists(folder) ? "folder" : "(not found)")}");
        report.AppendLine($"key art     : {(art is { } a ? $"{a.Name} ({a.Data.Length} bytes)" : "(none)")}");

        var watch = System.Diagnostics.Stopwatch.StartNew();
        var logo = TitleLogo.CachedPng(folder);
        report.AppendLine($"title logo  : {logo ?? "(could not extract)"} ({watch.ElapsedMilliseconds} ms)");

        // Shifting by 20 turns bytes into MiB, e.g. 8589934592 >> 20 = 8192.
        foreach (var gpu in GpuList.Enumerate())
            report.AppendLine($"gpu {gpu.Index}       : {gpu.Name} ({gpu.DedicatedVideoMemory >> 20} MB)");

        if (exe != null)
        {
            var config = GameConfig.Load(Path.GetDirectoryName(exe)!);
            report.AppendLine($"config      : {config.Path}");
            report.AppendLine($"settings    : resolution_scale={config.ResolutionScale} d3d12_adapter={config.GpuAdapter} " +
                $"fullscreen={config.Fullscreen} vsync={config.VSync} audio_mute={config.Mute} " +
                $"sharpening={config.Sharpening} unlock_all={config.UnlockAll} skip_intro={config.SkipIntro}");
        }

        // The portable copy on the drive has no console window (it's built as a Windows exe),
        // so a self-test there has to leave its findings where someone can read them.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "launcher-selftest.txt"), report.ToString());

        // Exit code 1 only when no exe was found or no folder was chosen. A folder that fails
        // verification still exits 0.
        return exe != null && status != GameFolderStatus.Missing ? 0 : 1;
    }
}
