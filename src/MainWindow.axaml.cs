using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DradeVan.Core;

namespace DradeVan;

public partial class MainWindow : Window
{
    private readonly LauncherState _state = LauncherState.Load();
    private readonly List<GpuInfo> _gpus = GpuList.Enumerate();
    /// <summary>
    /// 33 ms is about 30 updates a second.
    /// </summary>
    private readonly DispatcherTimer _kenBurns = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly DateTime _kenBurnsStart = DateTime.Now;
    private string? _gameExe;
    private GameFolderStatus _folderStatus = GameFolderStatus.Missing;
    private string? _pendingFolder;                  // game files chosen in Settings but not saved yet
    private bool _running;
    private Action? _statusAction;                   // what the status-line button does
    private int _loadedSharpening;
    private string? _keyArtSource;                   // game folder the art came from, to load it once
    private string? _titleLogoFolder;                // game folder the title logo came from, to load it once

    public MainWindow()
    {
        InitializeComponent();

        TitleBar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
        };
        MinimizeButton.Click += (_, _) => WindowState = WindowState.Minimized;
        CloseButton.Click += (_, _) => Close();

        PlayButton.Click += async (_, _) => await PlayAsync();
        SettingsButton.Click += (_, _) => OpenSettings();
        FolderButton.Click += (_, _) => ShowGameFilesMenu(FolderButton, PlacementMode.TopEdgeAlignedRight, applyNow: true);
        LogsButton.Click += (_, _) => OpenLogs();
        AboutButton.Click += (_, _) => ShowCard(AboutCard);
        CloseAboutButton.Click += (_, _) => HideCards();
        CardScrim.PointerPressed += (_, _) => HideCards();
        CancelSettingsButton.Click += (_, _) => HideCards();
        SaveSettingsButton.Click += (_, _) => SaveSettings();

        ChooseFolderButton.Click += async (_, _) => await ChooseFolderAsync(applyNow: false);
        ChooseImageButton.Click += async (_, _) => await ChooseDiscImageAsync(applyNow: false);
        ResolutionBox.SelectionChanged += (_, _) => UpdateResolutionHint();
        SharpeningBox.SelectionChanged += (_, _) => UpdateSharpeningHint();

        KeyDown += (_, e) => { if (e.Key == Key.Escape) HideCards(); };

        // ToString(3) gives major.minor.build. With no version the text is empty.
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = $"Launcher {version?.ToString(3)}  ·  game build: ReXGlue 0.10.0";

        _kenBurns.Tick += (_, _) => AnimateKeyArt();

        Refresh();
    }

    /// <summary>Recheck the install and show the state.</summary>
    private void Refresh()
    {
        // First run: fall back to a guessed game folder.
        _state.GameFolder ??= GameInstall.GuessGameFolder();
        _gameExe = GameInstall.FindGameExe(_state.GameExe);
        _folderStatus = GameInstall.CheckGameFolder(_state.GameFolder, out var folderNote);
        LoadKeyArt();
        _ = LoadTitleLogoAsync();

        // While the game runs, the checks above still update but the running status is kept.
        if (_running) return;
        if (_gameExe == null)
        {
            SetStatus(
                Problem,
                "The recompiled game (lanvaren_impact.exe) wasn't found. Keep LANVARENImpactLauncher.exe in the same folder as lanvaren_impact.exe.");
            PlayButton.IsEnabled = false;
            return;
        }

        PlayButton.IsEnabled = true;
        switch (_folderStatus)
        {
            case GameFolderStatus.Missing:
            case GameFolderStatus.NotAGameFolder:
                SetStatus(Warning, folderNote, "CHOOSE GAME FILES", () =>
                    ShowGameFilesMenu(StatusAction, PlacementMode.TopEdgeAlignedLeft, applyNow: true));
                break;
            case GameFolderStatus.UnknownVersion:
                SetStatus(Warning, folderNote);
                break;
            default:
                // Show the resolution the game will run at, from its saved settings.
                var config = GameConfig.Load(Path.GetDirectoryName(_gameExe)!);
                var last = _state.LastPlayed is { } when
                    ? $"  ·  last played {when:d MMM, HH:mm}"
                    : "";
                SetStatus(Ready, $"Ready  ·  {ResolutionName(config.ResolutionScale)}{last}");
                break;
        }
    }

    private static readonly IBrush Ready = new SolidColorBrush(Color.Parse("#3BD16F"));
    private static readonly IBrush Warning = new SolidColorBrush(Color.Parse("#F5B800"));
    private static readonly IBrush Problem = new SolidColorBrush(Color.Parse("#E3122B"));

    private void SetStatus(IBrush dot, string text, string? actionLabel = null, Action? action = null)
    {
        StatusDot.Fill = dot;
        StatusText.Text = text;
        StatusAction.IsVisible = actionLabel != null;
        StatusAction.Content = actionLabel;
        _statusAction = action;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // The handler reads _statusAction at click time, so SetStatus can swap the action without
        // rewiring the button.
        StatusAction.Click += (_, _) => _statusAction?.Invoke();
    }

    private async Task PlayAsync()
    {
        if (_running || _gameExe == null) return;
        // Relies on the enum order: every status up to and including NotAGameFolder means the game files
        // are unusable, so the player is asked for them instead of starting. UnknownVersion sorts
        // above it and still starts.
        if (_folderStatus <= GameFolderStatus.NotAGameFolder)
        {
            ShowGameFilesMenu(PlayButton, PlacementMode.TopEdgeAlignedLeft, applyNow: true);
            return;
        }

        _running = true;
        PlayButton.IsEnabled = false;
        PlayButton.Content = "RUNNING";
        SetStatus(
            Ready,
            "The game is running. This window comes back when it closes.");

        // Saved before launching, so it is recorded even when the start fails.
        _state.LastPlayed = DateTime.Now;
        _state.Save();

        // ComeBack or the catch below restores the window.
        WindowState = WindowState.Minimized;
        try
        {
            var session = await GameRunner.RunAsync(_gameExe, _state.GameFolder);
            // Cleared before Refresh, or Refresh would keep the running status. The session status
            // set below then replaces Refresh's.
            _running = false;
            ComeBack(session.WasForeground);
            // Refresh sets its own status; the lines below override it with the session result.
            Refresh();   // re-reads folder and settings

            if (session.Crashed)
                SetStatus(Problem, "The game crashed. A crash report was saved in the logs folder.",
                    "OPEN LOGS", OpenLogs);
            else
            {
                // Truncated, not rounded: 90 s shows "1 min" and 45 s shows "45 s".
                var length = session.Duration.TotalMinutes >= 1
                    ? $"{(int)session.Duration.TotalMinutes} min"
                    : $"{(int)session.Duration.TotalSeconds} s";
                SetStatus(Ready, $"Session ended after {length}. Ready to play again.");
            }
        }
        catch (Exception ex)
        {
            _running = false;
            // Undo the minimise above.
            WindowState = WindowState.Normal;
            SetStatus(Problem, $"The game couldn't start: {ex.Message}");
        }
        finally
        {
            PlayButton.Content = "PLAY";
            // Refresh may have found the exe gone.
            PlayButton.IsEnabled = _gameExe != null;
        }
    }

    /// <summary>
    /// Bring the launcher back: restored and activated when the game had focus,
    /// otherwise shown without taking focus and with its taskbar button flashing.
    /// </summary>
    private void ComeBack(bool takeFocus)
    {
        if (takeFocus)
        {
            WindowState = WindowState.Normal;
            Activate();
            return;
        }

        // Without a native handle the window stays as it is.
        if (TryGetPlatformHandle()?.Handle is not { } h || h == IntPtr.Zero) return;
        // Shown without stealing focus from whatever the user switched to.
        Win32.ShowWindow(h, Win32.SwShowNoActivate);
        Win32.Flash(h);
    }

    private void OpenLogs()
    {
        if (_gameExe != null) GameRunner.OpenFolder(GameRunner.LogsFolder(_gameExe));
    }

    /// <summary>
    /// The two ways game files arrive: a folder already laid out with default.xex, or the
    /// disc image itself.
    /// </summary>
    /// <param name="applyNow">True from the main window: save and re-read immediately.
    /// False from Settings: remember and save together with the other settings.</param>
    private void ShowGameFilesMenu(Control anchor, PlacementMode placement, bool applyNow)
    {
        var folder = new MenuItem { Header = "Game folder (with default.xex)…" };
        folder.Click += async (_, _) => await ChooseFolderAsync(applyNow);
        var image = new MenuItem { Header = "Disc image (.iso)…" };
        image.Click += async (_, _) => await ChooseDiscImageAsync(applyNow);

        var menu = new MenuFlyout { Placement = placement };
        menu.Items.Add(folder);
        menu.Items.Add(image);
        menu.ShowAt(anchor);
    }

    /// <summary>Ask for the folder where default.xex is installed.</summary>
    private async Task<bool> ChooseFolderAsync(bool applyNow)
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the LANVAREN iMPACT! folder (the one with default.xex)",
            AllowMultiple = false,
            SuggestedStartLocation = await StartLocationAsync(),
        });

        // A cancelled picker returns no items, giving null. A pick without a local path is treated
        // the same way.
        return ApplyGameFiles(picked.Count > 0 ? picked[0].TryGetLocalPath() : null, applyNow);
    }

    /// <summary>Ask for the game's .iso.</summary>
    private async Task<bool> ChooseDiscImageAsync(bool applyNow)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the LANVAREN iMPACT! disc image",
            AllowMultiple = false,
            SuggestedStartLocation = await StartLocationAsync(),
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Xbox 360 disc image") { Patterns = new[] { "*.iso" } },
                FilePickerFileTypes.All,
            },
        });

        return ApplyGameFiles(picked.Count > 0 ? picked[0].TryGetLocalPath() : null, applyNow);
    }

    /// <summary>
    /// Start the picker in the folder of the game files in use (or just chosen), when it exists.
    /// </summary>
    private async Task<IStorageFolder?> StartLocationAsync()
    {
        var current = _pendingFolder ?? _state.GameFolder;
        // For a disc image, start in the folder that holds it.
        var folder = GameInstall.IsDiscImage(current) ? Path.GetDirectoryName(current) : current;
        // A null, empty or missing folder leaves the picker at its default location.
        return folder is { Length: > 0 } && Directory.Exists(folder)
            ? await StorageProvider.TryGetFolderFromPathAsync(folder)
            : null;
    }

    /// <summary>Record the chosen game files. Returns false when the picker was cancelled.</summary>
    private bool ApplyGameFiles(string? picked, bool applyNow)
    {
        if (picked == null)
            return false;

        if (applyNow)
        {
            _state.GameFolder = picked;
            _state.Save();
            Refresh();
        }
        else
        {
            // Held until Save; Cancel drops it, and OpenSettings clears it again.
            _pendingFolder = picked;
            ShowFolder(picked);
        }
        return true;
    }

    private void OpenSettings()
    {
        if (_gameExe == null)
        {
            SetStatus(Problem, "Build the game first: settings live next to lanvaren_impact.exe.");
            return;
        }

        var config = GameConfig.Load(Path.GetDirectoryName(_gameExe)!);

        // Scale 1..3 maps to index 0..2. Out-of-range values are clamped, e.g. 0 shows 720p and 5
        // shows 2160p, and saving then writes that clamped choice.
        ResolutionBox.SelectedIndex = Math.Clamp(config.ResolutionScale, 1, 3) - 1;
        UpdateResolutionHint();

        _loadedSharpening = config.Sharpening;
        SharpeningBox.SelectedIndex = _loadedSharpening;
        UpdateSharpeningHint();

        GpuBox.Items.Clear();
        GpuBox.Items.Add(new ComboBoxItem
        {
            Content = "Automatic (card with the most video memory)", Tag = -1,
        });
        foreach (var gpu in _gpus)
        {
            // Cards with 1 GiB or more show GiB to one decimal, e.g. 12 884 901 888 bytes shows
            // "12 GB". Smaller cards show whole MiB, e.g. 536 870 912 shows "512 MB".
            var memory = gpu.DedicatedVideoMemory >= 1UL << 30
                ? $"{gpu.DedicatedVideoMemory / (double)(1UL << 30):0.#} GB"
                : $"{gpu.DedicatedVideoMemory >> 20} MB";
            GpuBox.Items.Add(new ComboBoxItem { Content = $"{gpu.Name}  ({memory})", Tag = gpu.Index });
        }
        // An adapter index with no matching card, e.g. a card that was removed, falls back to the
        // Automatic entry (Tag -1).
        GpuBox.SelectedItem = GpuBox.Items.OfType<ComboBoxItem>()
                                  .FirstOrDefault(i => (int)i.Tag! == config.GpuAdapter)
                              ?? GpuBox.Items[0];

        FullscreenToggle.IsChecked = config.Fullscreen;
        VsyncToggle.IsChecked = config.VSync;
        MuteToggle.IsChecked = config.Mute;
        UnlockAllToggle.IsChecked = config.UnlockAll;
        SkipIntroToggle.IsChecked = config.SkipIntro;

        _pendingFolder = null;
        ShowFolder(_state.GameFolder);
        ShowCard(SettingsCard);
    }

    private void ShowFolder(string? folder)
    {
        FolderText.Text = folder == null ? "No game files chosen"
            : GameInstall.IsDiscImage(folder) ? $"Disc image: {folder}" : folder;
        // Checks the folder being shown, which may be pending, not the saved one.
        GameInstall.CheckGameFolder(folder, out var note);
        FolderStatus.Text = note;
    }

    private void UpdateResolutionHint()
    {
        ResolutionHint.Text = ResolutionBox.SelectedIndex switch
        {
            0 => "The Xbox 360's own resolution. Lightest on the GPU.",
            2 => "Sharpest. Heavy: roughly 35-40 fps in matches on an RTX 4080.",
            _ => "Crisp 1440p at a locked 60 fps on a modern GPU.",
        };
    }

    private void UpdateSharpeningHint()
    {
        SharpeningHint.Text = SharpeningBox.SelectedIndex switch
        {
            0 => "The picture exactly as the game renders it.",
            1 => "A light touch on fine detail.",
            3 => "Strongest. Can make hard edges and noise look harsh.",
            _ => "Brings back fine detail softened by scaling. The same default as WWE All Stars.",
        };
    }

    private void SaveSettings()
    {
        if (_gameExe == null) return;   // the card isn't shown then anyway; nothing to write this to

        var config = GameConfig.Load(Path.GetDirectoryName(_gameExe)!);
        // Index 0..2 back to scale 1..3.
        config.ResolutionScale = ResolutionBox.SelectedIndex + 1;
        // -1 means Automatic.
        config.GpuAdapter = GpuBox.SelectedItem is ComboBoxItem { Tag: int index } ? index : -1;
        config.Fullscreen = FullscreenToggle.IsChecked ?? false;
        config.VSync = VsyncToggle.IsChecked ?? false;
        config.Mute = MuteToggle.IsChecked ?? false;
        config.UnlockAll = UnlockAllToggle.IsChecked ?? false;
        config.SkipIntro = SkipIntroToggle.IsChecked ?? false;
        // Written only when the user changed it, so an untouched stored value is kept exactly as
        // loaded.
        if (SharpeningBox.SelectedIndex != _loadedSharpening)
            config.Sharpening = SharpeningBox.SelectedIndex;
        // On failure the card stays open and a pending folder is not saved either.
        try
        {
            config.Save();
        }
        catch (Exception ex)
        {
            FolderStatus.Text = $"Couldn't save settings: {ex.Message}";
            return;
        }

        // The folder is committed only after the game settings were written.
        if (_pendingFolder != null)
        {
            _state.GameFolder = _pendingFolder;
            _state.Save();
        }

        HideCards();
        Refresh();
    }

    /// <summary>
    /// Any scale other than 1 or 3 is named as 1440p.
    /// </summary>
    private static string ResolutionName(int scale) => scale switch
    {
        1 => "1280 × 720",
        3 => "3840 × 2160",
        _ => "2560 × 1440",
    };

    // The key art from the game files, loaded once per game folder, so changing
    // folders switches the background too.
    private void LoadKeyArt()
    {
        var folder = _state.GameFolder;
        // Reloads only when the folder changed or nothing was shown. A folder without art is tried
        // again on every Refresh.
        if (folder == _keyArtSource && KeyArtImage.Source != null) return;   // already loaded
        _keyArtSource = folder;

        try
        {
            var art = GameInstall.ReadKeyArt(folder);
            KeyArtImage.Source = art == null ? null : new Bitmap(new MemoryStream(art.Value.Data));
        }
        catch (Exception)
        {
            KeyArtImage.Source = null;   // missing, truncated or unreadable art just means no background image
        }

        KeyArtLayer.IsVisible = KeyArtImage.Source != null;
        // Animate only while art is shown.
        if (KeyArtLayer.IsVisible) _kenBurns.Start(); else _kenBurns.Stop();
    }

    // The title logo from the game files, or the text fallback when there is none.
    // Kept in step with the game folder, so changing folders swaps the title too.
    private async Task LoadTitleLogoAsync()
    {
        var folder = _state.GameFolder;
        // Both elements start hidden, so the first call always loads. After that, a folder with no
        // logo settles on the text and is not looked up again.
        if (folder == _titleLogoFolder && (TitleLogoImage.IsVisible || TitleTextFallback.IsVisible))
            return;   // already loaded, or falling back to the text already; nothing to redo
        // Recorded before the await, so a call for another folder while this one is reading makes
        // this result stale.
        _titleLogoFolder = folder;

        // Read off the window thread, and only use the result if this is still
        // the folder that was asked for.
        var png = await Task.Run(() => TitleLogo.CachedPng(folder));
        // A newer call took over. Drop this result so an old folder's logo can't replace the
        // current one.
        if (folder != _titleLogoFolder) return;

        Bitmap? image = null;
        try { if (png != null) image = new Bitmap(png); }
        catch (Exception) { image = null; }   // a broken cache entry just shows the text

        TitleLogoImage.Source = image;
        TitleLogoImage.IsVisible = image != null;
        TitleTextFallback.IsVisible = image == null;
    }

    private void AnimateKeyArt()
    {
        // The timer keeps ticking while minimized; only the work is skipped.
        if (WindowState == WindowState.Minimized) return;   // nobody is looking

        // A slow 40-second zoom and drift of the key art. The zoom never drops below
        // 1.06, so the drift doesn't expose an edge of the image.
        var t = (DateTime.Now - _kenBurnsStart).TotalSeconds;
        // Phase runs 0 → 1 → 0 every 40 s. At t = 0 the zoom is 1.06 with no drift; at t = 20 the
        // zoom is 1.14 and the drift is (-28, -10).
        double phase = (1 - Math.Cos(t * 2 * Math.PI / 40.0)) / 2;
        double zoom = 1.06 + 0.08 * phase;
        // Matches the TransformGroup declared in the window, with the ScaleTransform first and the
        // TranslateTransform second. If that order or count changes, the art silently stops
        // moving.
        if (KeyArtImage.RenderTransform is TransformGroup
            {
                Children.Count: 2
            } group
            && group.Children[0] is ScaleTransform scale
            && group.Children[1] is TranslateTransform drift)
        {
            scale.ScaleX = zoom;
            scale.ScaleY = zoom;
            drift.X = -28 * phase;
            drift.Y = -10 * phase;
        }
    }

    private void ShowCard(Control card)
    {
        SettingsCard.IsVisible = card == SettingsCard;
        AboutCard.IsVisible = card == AboutCard;
        CardScrim.IsVisible = true;
    }

    private void HideCards()
    {
        SettingsCard.IsVisible = false;
        AboutCard.IsVisible = false;
        CardScrim.IsVisible = false;
    }
}
