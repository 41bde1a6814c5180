using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DradeVan.Core;

namespace DradeVan.Tests;

/// <summary>The launcher's window, as the program starts it, on the headless platform.</summary>
public class WindowTests : IDisposable
{
    private readonly string _exe = Scratch.GameExe();
    private string ExeFolder => Path.GetDirectoryName(_exe)!;

    public WindowTests() => Environment.SetEnvironmentVariable("LANVAREN_STANDIN_SECONDS", "1");

    public void Dispose()
    {
        File.Delete(Path.Combine(AppContext.BaseDirectory, "launcher.json"));
        Picker.Answer = null;
    }

    /// <summary>
    /// The state is saved before the window is created, so the window opens with it.
    /// </summary>
    private static MainWindow Open(string? exe, string? gameFolder)
    {
        new LauncherState { GameExe = exe, GameFolder = gameFolder }.Save();
        var window = new MainWindow();
        window.Show();
        return window;
    }

    private static T Find<T>(MainWindow window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Raises the routed click event directly instead of simulating pointer input, so the handlers
    /// run during this call.
    /// </summary>
    private static void Click(Control button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void Click(MainWindow window, string name) => Click(Find<Button>(window, name));

    private static string Status(MainWindow window) => Find<TextBlock>(window, "StatusText").Text!;

    /// <summary>
    /// Every 50 ms it runs the queued UI jobs, so continuations posted to the dispatcher can
    /// finish. It fails after 20 seconds.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < 20000, "timed out");
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public void TitleBarButtonsAndEscape()
    {
        var window = Open(_exe, Scratch.GameFolder());
        Click(window, "AboutButton");
        Assert.True(Find<Border>(window, "AboutCard").IsVisible);
        // Escape closes the open card along with the scrim behind it.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(Find<Border>(window, "AboutCard").IsVisible);
        Assert.False(Find<Border>(window, "CardScrim").IsVisible);

        Click(window, "MinimizeButton");
        Assert.Equal(WindowState.Minimized, window.WindowState);
        var closed = false;
        window.Closed += (_, _) => closed = true;
        Click(window, "CloseButton");
        Assert.True(closed);
    }

    [AvaloniaFact]
    public void AboutShowsTheLauncherVersion()
    {
        var window = Open(_exe, null);
        Click(window, "AboutButton");
        // ToString(3) gives major.minor.build.
        Assert.Contains($"Launcher {typeof(App).Assembly.GetName().Version!.ToString(3)}", Find<TextBlock>(window, "VersionText").Text);
    }

    [AvaloniaFact]
    public void StatusLineFollowsTheGameFilesCheck()
    {
        var xexOnly = Scratch.Folder();
        File.WriteAllText(Path.Combine(xexOnly, "default.xex"), "XEX2");
        var window = Open(_exe, xexOnly);
        var action = Find<Button>(window, "StatusAction");
        // A folder with only default.xex fails the check. The status names what is missing, and
        // the action button offers to choose game files.
        Assert.Contains("no default.xex and LANVARENGame", Status(window));
        Assert.True(action.IsVisible);
        Assert.Equal("CHOOSE GAME FILES", action.Content);

        // GAME FILES from the main window: saved at once and checked again.
        var game = Scratch.GameFolder();
        Picker.Answer = game;
        var menu = new List<MenuItem>();
        // Collects each MenuItem as it loads, which is how the flyout's entries are found.
        // Disposing the handle removes the handler when the using block ends.
        using (Control.LoadedEvent.AddClassHandler<MenuItem>((item, _) => menu.Add(item)))
        {
            Click(window, "FolderButton");
            // Running the queued UI jobs lets the flyout open and its items load before the
            // handler goes away.
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal(["Game folder (with default.xex)…", "Disc image (.iso)…"], menu.Select(i => i.Header));
        // Choosing the first entry makes the folder picker return Picker.Answer.
        menu[0].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(game, LauncherState.Load().GameFolder);
        // Scratch.GameFolder's default.xex is not the known one, so the status warns of a
        // different version, yet Play stays enabled.
        Assert.Contains("different version", Status(window));
        Assert.False(action.IsVisible);
        Assert.True(Find<Button>(window, "PlayButton").IsEnabled);
    }

    [AvaloniaFact]
    public async Task PlayRunsTheGameAndReportsTheSession()
    {
        var game = Scratch.GameFolder();
        var window = Open(_exe, game);
        Click(window, "PlayButton");
        // The button shows RUNNING as soon as it is clicked, before the session ends.
        Assert.Equal("RUNNING", Find<Button>(window, "PlayButton").Content);
        await Until(() => Status(window).StartsWith("Session ended after 1 s"));

        Assert.Equal("PLAY", Find<Button>(window, "PlayButton").Content);
        Assert.NotNull(LauncherState.Load().LastPlayed);
        // The game was started with the chosen folder as its data root.
        Assert.Contains($"game_data_root={game}", File.ReadAllText(Path.Combine(ExeFolder, "logs", "lanvaren_impact.log")));
    }

    [AvaloniaFact]
    public async Task PlayReportsACrashAndOpenLogsShowsThem()
    {
        var output = Path.Combine(Scratch.Folder(), "explorer.txt");
        Environment.SetEnvironmentVariable("EXPLORER_STANDIN_OUT", output);
        // default.xex and LANVARENGame without CookedXenon; the test expects the game to crash
        // when started with this folder.
        var notCooked = Scratch.Folder();
        Directory.CreateDirectory(Path.Combine(notCooked, "LANVARENGame"));
        File.WriteAllText(Path.Combine(notCooked, "default.xex"), "XEX2");
        var window = Open(_exe, notCooked);
        Click(window, "PlayButton");
        await Until(() => Status(window).StartsWith("The game crashed"));

        var action = Find<Button>(window, "StatusAction");
        Assert.Equal("OPEN LOGS", action.Content);
        Click(action);
        await Until(() => File.Exists(output) && File.ReadAllText(output).Contains("lanvaren_impact_crash.log"));
        Assert.Contains($"opening {Path.Combine(ExeFolder, "logs")}", File.ReadAllText(output));
    }

    [AvaloniaFact]
    public void PlayWithUnusableGameFilesDoesNotStartTheGame()
    {
        // An empty folder fails the check, so nothing starts: LastPlayed stays unset and no logs
        // folder appears beside the exe.
        var window = Open(_exe, Scratch.Folder());
        Click(window, "PlayButton");
        Assert.Equal("PLAY", Find<Button>(window, "PlayButton").Content);
        Assert.Null(LauncherState.Load().LastPlayed);
        Assert.False(Directory.Exists(Path.Combine(ExeFolder, "logs")));
    }

    [AvaloniaFact]
    public void SettingsShowSaveAndCancel()
    {
        var toml = Path.Combine(ExeFolder, GameConfig.FileName);
        const string original = "# the player's notes\nresolution_scale = 3\nd3d12_adapter = 2\nfullscreen = true\n";
        File.WriteAllText(toml, original);
        var game = Scratch.GameFolder();
        var window = Open(_exe, game);

        Click(window, "SettingsButton");
        Assert.True(Find<Border>(window, "SettingsCard").IsVisible);
        // resolution_scale 3 appears as index 2, one less than the scale.
        Assert.Equal(2, Find<ComboBox>(window, "ResolutionBox").SelectedIndex);
        Assert.Equal(0, Find<ComboBox>(window, "SharpeningBox").SelectedIndex);
        Assert.Equal("The picture exactly as the game renders it.", Find<TextBlock>(window, "SharpeningHint").Text);
        var gpus = Find<ComboBox>(window, "GpuBox");
        Assert.Equal(new object?[] { "Automatic (card with the most video memory)", "Stand-in Graphics 8GB  (8 GB)", "Stand-in Graphics 512MB  (512 MB)" },
            gpus.Items.Cast<ComboBoxItem>().Select(i => i.Content));
        // Each item carries the adapter index as its Tag, so d3d12_adapter 2 selects the 512 MB
        // card.
        Assert.Equal(2, ((ComboBoxItem)gpus.SelectedItem!).Tag);
        Assert.True(Find<ToggleSwitch>(window, "FullscreenToggle").IsChecked);
        Assert.Equal(game, Find<TextBlock>(window, "FolderText").Text);

        // Cancel writes nothing and drops a game-files choice.
        var other = Scratch.GameFolder();
        Picker.Answer = other;
        Find<ComboBox>(window, "ResolutionBox").SelectedIndex = 0;
        Click(window, "ChooseFolderButton");
        Dispatcher.UIThread.RunJobs();
        // The picked folder shows in the card at once, but it is only saved when Save is clicked.
        Assert.Equal(other, Find<TextBlock>(window, "FolderText").Text);
        Click(window, "CancelSettingsButton");
        Assert.Equal(original, File.ReadAllText(toml));
        Assert.Equal(game, LauncherState.Load().GameFolder);

        // Save writes the changes in place and then commits the choice.
        Click(window, "SettingsButton");
        // Reopening the card shows the saved folder again, and the cancelled pick is gone.
        Assert.Equal(game, Find<TextBlock>(window, "FolderText").Text);
        Find<ComboBox>(window, "ResolutionBox").SelectedIndex = 0;
        Find<ComboBox>(window, "SharpeningBox").SelectedIndex = 2;
        Find<ToggleSwitch>(window, "MuteToggle").IsChecked = true;
        Click(window, "ChooseFolderButton");
        Dispatcher.UIThread.RunJobs();
        Click(window, "SaveSettingsButton");
        Assert.False(Find<Border>(window, "SettingsCard").IsVisible);
        // Keys already in the file keep their place and the note above them stays. Every other
        // setting is appended, including ones left untouched, and sharpening index 2 becomes "cas"
        // with 0.5.
        Assert.Equal("# the player's notes\nresolution_scale = 1\nd3d12_adapter = 2\nfullscreen = true\nvsync = true\n" +
                     "audio_mute = true\nlanvaren_unlock_all = false\nlanvaren_skip_intro = false\npresent_effect = \"cas\"\n" +
                     "present_cas_additional_sharpness = 0.5\n",
            File.ReadAllText(toml));
        // The picked folder is saved only after the config has been written.
        Assert.Equal(other, LauncherState.Load().GameFolder);
    }
}
