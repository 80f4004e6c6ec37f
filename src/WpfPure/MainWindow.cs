/*
 * Runs a launcher window that checks and updates game files, then starts the game. On Loaded it
 * reads config.json (from disk, or an embedded copy), settles an install folder, prompting the
 * user when needed, and hands the update to UpdateService. UpdateService events are marshalled
 * onto the UI thread to drive the status text and the progress bar; a completed run unlocks the
 * start image. Buttons are plain images whose default, hover and pressed sources live in a
 * dictionary, and a click fires only when a press and its release both land on the same image.
 * Update and full-check runs share one CancellationTokenSource, so starting either one cancels any
 * run already going.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SolriNia.Models;
using SolriNia.Services;
using Microsoft.Win32;

namespace SolriNia.WpfPure;

public partial class MainWindow : Window
{
    /// <summary>
    /// Width of the progress fill at 100%, which SetProgress scales linearly; at 50% the fill is
    /// 451 wide.
    /// </summary>
    private const double ProgressInnerWidth = 902;
    /// <summary>
    /// Subtracted from the pointer's left position so it sits back from the fill's end; at 50% the
    /// left is 14 + 451 - 20 = 445.
    /// </summary>
    private const double ProgressPointerOffset = 20;
    /// <summary>
    /// Shown on the start image whenever _startLocked is set, whatever the hover or press state.
    /// </summary>
    private const string StartBlockedSource = "/Assets/Buttons/Start/start-button-default-blocked.png";
    /// <summary>
    /// Assigned by LoadConfig at the start of the Loaded flow; the members that read it assume that
    /// has already run.
    /// </summary>
    private LauncherConfig _config = null!;
    private UpdateService _updateService = null!;
    /// <summary>
    /// Maps each registered image to its action key and three image sources; every mouse handler
    /// ignores images that are not in this map.
    /// </summary>
    private readonly Dictionary<Image, ButtonState> _buttonStates = new();
    /// <summary>
    /// Images pressed and holding mouse capture; a release fires the action only if the image is
    /// still here, so leaving the image mid-press cancels the click.
    /// </summary>
    private readonly HashSet<Image> _pressedButtons = new();
    /// <summary>
    /// Shared by update and full-check runs: each new run cancels and disposes the previous source,
    /// and catch blocks compare their own captured copy against this field to tell whether a newer
    /// run took over.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string _configPath = "";
    /// <summary>
    /// Folder that actually contains the game executable, either the install root or its System
    /// subfolder; StartGame resolves it again when it is empty.
    /// </summary>
    private string _baseDir = "";
    /// <summary>
    /// Set while a run is active; the start and File actions check it to avoid starting a second
    /// run.
    /// </summary>
    private bool _updateInProgress;
    private bool _updateCompleted;
    /// <summary>
    /// Full-system manifest URL, filled by ManifestLoaded or fetched by a full check, and reused so
    /// later full checks skip the fetch.
    /// </summary>
    private string _fullSystemUrl = "";
    /// <summary>
    /// Starts true; only UnlockStartButton clears it, and OnUpdateCompleted is the only caller of
    /// that.
    /// </summary>
    private bool _startLocked = true;
    /// <summary>
    /// Non-null only while the install-path overlay is open; Confirm, Cancel or OnClosed completes
    /// it, and it is then cleared.
    /// </summary>
    private TaskCompletionSource<string?>? _installPathOverlayTcs;
    /// <summary>
    /// Replaced as a whole by OnFilesSkippedDueToUse, cleared when each run starts, and cleared
    /// again after the completion message lists it.
    /// </summary>
    private List<string> _filesSkippedDueToUse = new();

    /// <summary>
    /// Sets up UI and event wiring only; config loading and the first update wait for Loaded, so
    /// the window shows a locked, zeroed state until then.
    /// </summary>
    public MainWindow()
    {
        // Must come before ConfigureButtonStates, because the named images exist only once the
        // XAML is loaded.
        InitializeComponent();
        ConfigureButtonStates();
        // Config lives beside the launcher executable; whether this file exists decides whether
        // startup is treated as a first run.
        _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        _updateService = new UpdateService();
        // Handlers are attached before any run can start, so no event from the first run is
        // missed.
        _updateService.ProgressChanged += OnProgressChanged;
        _updateService.DownloadProgressChanged += OnDownloadProgressChanged;
        _updateService.UpdateCompleted += OnUpdateCompleted;
        _updateService.UpdateFailed += OnUpdateFailed;
        _updateService.ManifestLoaded += OnManifestLoaded;
        _updateService.FilesSkippedDueToUse += OnFilesSkippedDueToUse;
        Loaded += MainWindow_Loaded;
        SetProgress(0);
        SetTransferDetail(0, 0, 0);
        SetStatus("Verificando arquivos...");
        LockStartButton();
    }

    /// <summary>
    /// Registers nine images with action keys that ExecuteAction switches on; an image that is not
    /// registered never reacts to the mouse.
    /// </summary>
    private void ConfigureButtonStates()
    {
        RegisterButtonState(StartButtonImage, "start",
            "/Assets/Buttons/Start/start-button-default.png",
            "/Assets/Buttons/Start/start-button-hover.png",
            "/Assets/Buttons/Start/start-button-pressed.png");
        RegisterButtonState(FullCheckButtonImage, "fullcheck",
            "/Assets/Buttons/Full Check/Full-check-button-default.png",
            "/Assets/Buttons/Full Check/Full-check-button-hover.png",
            "/Assets/Buttons/Full Check/Full-check-button-pressed.png");
        RegisterButtonState(DiscordButtonImage, "discord",
            "/Assets/Buttons/Discord/discord-default.png",
            "/Assets/Buttons/Discord/discord-hover.png",
            "/Assets/Buttons/Discord/discord-pressed.png");
        RegisterButtonState(InstagramButtonImage, "instagram",
            "/Assets/Buttons/Instagram/instagram-default.png",
            "/Assets/Buttons/Instagram/instagram-hover.png",
            "/Assets/Buttons/Instagram/instagram-pressed.png");
        RegisterButtonState(SiteButtonImage, "www",
            "/Assets/Buttons/Site/site-default.png",
            "/Assets/Buttons/Site/site-hover.png",
            "/Assets/Buttons/Site/site-pressed.png");
        RegisterButtonState(FileButtonImage, "file",
            "/Assets/Buttons/File/file-default.png",
            "/Assets/Buttons/File/file-hover.png",
            "/Assets/Buttons/File/file-pressed.png");
        RegisterButtonState(NewAccountButtonImage, "new-account",
            "/Assets/Buttons/New Acc/new-acc-default.png",
            "/Assets/Buttons/New Acc/new-acc-hover.png",
            "/Assets/Buttons/New Acc/new-acc-pressed.png");
        RegisterButtonState(MinimizeButtonImage, "minimize",
            "/Assets/Buttons/Minimize/Minimize-default.png",
            "/Assets/Buttons/Minimize/Minimize-hover.png",
            "/Assets/Buttons/Minimize/Minimize-pressed.png");
        RegisterButtonState(CloseButtonImage, "close",
            "/Assets/Buttons/Exit/Exit-default.png",
            "/Assets/Buttons/Exit/Exit-hover.png",
            "/Assets/Buttons/Exit/Exit-pressed.png");
    }

    /// <summary>
    /// A repeated registration for the same image overwrites the earlier entry. The start image
    /// begins with the blocked source to match the initial _startLocked value.
    /// </summary>
    private void RegisterButtonState(Image image, string action, string defaultSource, string hoverSource, string pressedSource)
    {
        _buttonStates[image] = new ButtonState(action, defaultSource, hoverSource, pressedSource);
        if (image == StartButtonImage)
        {
            SetImage(image, StartBlockedSource);
        }
        else
        {
            SetImage(image, defaultSource);
        }
    }

    /// <summary>
    /// Relative URIs resolve against the application's resources; every call builds a new
    /// BitmapImage, even for the same path.
    /// </summary>
    private static void SetImage(Image image, string source)
    {
        image.Source = new BitmapImage(new Uri(source, UriKind.Relative));
    }

    /// <summary>
    /// Lets the frameless window be dragged from any point that is not inside an image, so pressing
    /// a button image never starts a drag.
    /// </summary>
    private void Window_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove works only while the left button is down, so releases and other states are
        // ignored.
        if (e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }
        var source = e.OriginalSource as DependencyObject;
        if (source != null && FindVisualParent<Image>(source) != null)
        {
            return;
        }
        DragMove();
    }

    /// <summary>
    /// Walks upward from the element itself through its visual parents and returns the first of
    /// type T, or null once it passes the root.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        for (var current = child; current != null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is T found)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// A locked start image stays blocked on hover. A pressed image keeps its pressed source when
    /// the pointer comes back over it.
    /// </summary>
    private void ActionButton_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is not Image image || !_buttonStates.TryGetValue(image, out var state))
        {
            return;
        }
        if (image == StartButtonImage && _startLocked)
        {
            SetImage(image, StartBlockedSource);
            return;
        }
        if (_pressedButtons.Contains(image))
        {
            return;
        }
        SetImage(image, state.HoverSource);
    }

    private void ActionButton_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is not Image image || !_buttonStates.TryGetValue(image, out var state))
        {
            return;
        }
        // Leaving drops the press and the capture, so a press dragged off the image will not fire
        // on release.
        _pressedButtons.Remove(image);
        image.ReleaseMouseCapture();
        if (image == StartButtonImage && _startLocked)
        {
            SetImage(image, StartBlockedSource);
            return;
        }
        SetImage(image, state.DefaultSource);
    }

    /// <summary>
    /// A locked start image takes no press, so it never enters _pressedButtons and can never fire.
    /// </summary>
    private void ActionButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Image image || !_buttonStates.TryGetValue(image, out var state))
        {
            return;
        }
        if (image == StartButtonImage && _startLocked)
        {
            SetImage(image, StartBlockedSource);
            return;
        }
        _pressedButtons.Add(image);
        // Capture makes the matching button-up reach this image even if the pointer has moved off
        // it.
        image.CaptureMouse();
        SetImage(image, state.PressedSource);
    }

    private void ActionButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Image image || !_buttonStates.TryGetValue(image, out var state))
        {
            return;
        }
        // Read before the press is removed: the action needs both a recorded press and the pointer
        // still over the image at release.
        var shouldExecute = _pressedButtons.Contains(image) && image.IsMouseOver;
        _pressedButtons.Remove(image);
        image.ReleaseMouseCapture();
        if (image == StartButtonImage && _startLocked)
        {
            SetImage(image, StartBlockedSource);
            return;
        }
        // After release the image shows hover or default depending on where the pointer is now.
        SetImage(image, image.IsMouseOver ? state.HoverSource : state.DefaultSource);
        if (!shouldExecute)
        {
            return;
        }
        ExecuteAction(state.Action);
    }

    /// <summary>
    /// Dispatches a registered action key. Keys with no case here do nothing.
    /// </summary>
    private void ExecuteAction(string action)
    {
        switch (action)
        {
            case "start":
                // Start has three outcomes once unlocked: launch after a completed update, report
                // a run that is still going, or begin a new update.
                if (_startLocked)
                {
                    SetStatus("Verificando arquivos...");
                }
                else
                {
                    if (_updateCompleted)
                    {
                        StartGame();
                    }
                    else if (_updateInProgress)
                    {
                        SetStatus("Atualização em andamento...");
                    }
                    else
                    {
                        StartUpdate();
                    }
                }
                break;
            case "fullcheck":
                StartFullDownload();
                break;
            case "discord":
                OpenExternal("https://discord.gameserver.example");
                break;
            case "instagram":
                OpenExternal("https://instagram.com/gameserver.example");
                break;
            case "www":
                OpenExternal("https://gameserver.example");
                break;
            case "file":
                // The returned task is not awaited; the method reports its own results through the
                // status text.
                _ = SelectInstallFolderFromButtonAsync();
                break;
            case "new-account":
                OpenExternal("https://gameserver.example/cadastro.php");
                break;
            case "minimize":
                WindowState = WindowState.Minimized;
                break;
            case "close":
                Close();
                break;
        }
    }

    /// <summary>
    /// Bridges the Loaded event into the async startup flow.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await InitializeStartupFlowAsync();
    }

    /// <summary>
    /// Startup: load config, pick a candidate folder, find the executable there or ask for a
    /// folder, then always run an update unless this is a first run or the user declines.
    /// </summary>
    private async Task InitializeStartupFlowAsync()
    {
        // Checked before LoadConfig, because loading falls back to embedded or default config and
        // does not create the file. A first run stops here, and the user has to use the File
        // button.
        var firstRun = !File.Exists(_configPath);
        LoadConfig();
        ApplyWindowConfig();
        if (firstRun)
        {
            SetProgress(0);
            SetTransferDetail(0, 0, 0);
            SetStatus("Selecione a pasta de instalação no botão ao lado.");
            LockStartButton();
            return;
        }

        // A blank configured executable name falls back to a fixed default name.
        var exeName = string.IsNullOrWhiteSpace(_config.Game.ExePath) ? "l2.exe" : _config.Game.ExePath.Trim();
        var candidatePath = GetInstallPathCandidateOrLauncherFolder();
        var hasGame = TryResolveBaseDirForGame(candidatePath, exeName, out var resolvedBase);

        if (!hasGame)
        {
            // The prompt is forced even when the folder is writable, because the executable was
            // not found there.
            var picked = await TryPrepareInstallPathWithUserPromptAsync(candidatePath, forceUserToPickFolder: true);
            if (picked == null)
            {
                SetProgress(0);
                SetStatus("Selecione a pasta de instalação do jogo para continuar.");
                LockStartButton();
                return;
            }

            candidatePath = picked;
            _config.InstallPath = candidatePath;
            SaveConfig();
            // Resolving again after the pick can still fail for an empty new folder; the update
            // then runs with the missing-files status.
            hasGame = TryResolveBaseDirForGame(candidatePath, exeName, out resolvedBase);
        }
        else if (string.IsNullOrWhiteSpace(_config.InstallPath))
        {
            // Stores the launcher-folder default so later starts treat the install path as
            // configured.
            _config.InstallPath = candidatePath;
            SaveConfig();
        }

        if (hasGame)
        {
            _baseDir = resolvedBase;
        }

        SetProgress(0);
        SetStatus(hasGame ? "Verificando atualizações..." : "Arquivos ausentes. Iniciando atualização automática...");
        LockStartButton();
        // Runs in both cases: it checks files for an existing install and downloads them for a
        // missing one.
        await StartUpdateAsync();
    }

    /// <summary>
    /// Fallback chain: file on disk, then embedded resource, then defaults. Read errors, empty
    /// text, invalid JSON and a null result all end in a default LauncherConfig.
    /// </summary>
    private void LoadConfig()
    {
        string? json = null;
        if (File.Exists(_configPath))
        {
            try
            {
                json = File.ReadAllText(_configPath);
            }
            catch
            {
            }
        }
        if (string.IsNullOrEmpty(json))
        {
            json = LoadEmbeddedConfig();
        }
        try
        {
            _config = string.IsNullOrEmpty(json)
                ? new LauncherConfig()
                : JsonSerializer.Deserialize<LauncherConfig>(json) ?? new LauncherConfig();
        }
        catch
        {
            _config = new LauncherConfig();
        }
    }

    private static string? LoadEmbeddedConfig()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Takes the first resource whose name ends with config.json, ignoring case.
        var configName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("config.json", StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrEmpty(configName))
        {
            return null;
        }
        using var stream = assembly.GetManifestResourceStream(configName);
        return stream == null ? null : new StreamReader(stream).ReadToEnd();
    }

    /// <summary>
    /// Writes indented JSON to the path that marks first run as done; write failures are silently
    /// ignored, so the in-memory config can get ahead of the file.
    /// </summary>
    private void SaveConfig()
    {
        try
        {
            var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_configPath, json);
        }
        catch
        {
        }
    }

    private void ApplyWindowConfig()
    {
        Title = _config.Window.Title;
        Topmost = _config.Window.AlwaysOnTop;
    }

    /// <summary>
    /// Does not persist anything; GetEffectiveInstallPath differs only in saving the
    /// launcher-folder default into config.
    /// </summary>
    private string GetInstallPathCandidateOrLauncherFolder()
    {
        if (!string.IsNullOrWhiteSpace(_config.InstallPath))
        {
            return _config.InstallPath.Trim();
        }
        // GetFullPath normalizes the base directory into an absolute path.
        return Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
    }

    private string GetEffectiveInstallPath()
    {
        if (!string.IsNullOrWhiteSpace(_config.InstallPath))
        {
            return _config.InstallPath.Trim();
        }
        var defaultPath = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
        _config.InstallPath = defaultPath;
        SaveConfig();
        return defaultPath;
    }

    /// <summary>
    /// Looks for the executable first in the root, then in root\System, and returns the first
    /// folder that has it. For example, root C:\Game with the exe under C:\Game\System gives
    /// baseDir C:\Game\System. An exception while checking one candidate moves on to the next.
    /// </summary>
    private static bool TryResolveBaseDirForGame(string? installPath, string? exeName, out string baseDir)
    {
        baseDir = "";
        if (string.IsNullOrWhiteSpace(installPath) || string.IsNullOrWhiteSpace(exeName))
        {
            return false;
        }
        var root = Path.GetFullPath(installPath);
        var candidates = new[] { root, Path.Combine(root, "System") };
        foreach (var candidate in candidates)
        {
            try
            {
                var candidateExe = Path.Combine(candidate, exeName);
                if (File.Exists(candidateExe))
                {
                    baseDir = candidate;
                    return true;
                }
            }
            catch
            {
            }
        }
        return false;
    }

    /// <summary>
    /// Checks that a folder can hold the game by making sure root\System exists, creating it if
    /// needed, so a passing check leaves that folder on disk. Returns false for blank input, a
    /// drive root that does not exist, or any exception such as access denied.
    /// </summary>
    private static bool TryValidateInstallPathCanCreateGameLayout(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            var full = Path.GetFullPath(path.Trim());
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return false;
            }
            var systemDir = Path.Combine(full, "System");
            if (Directory.Exists(systemDir))
            {
                return true;
            }
            Directory.CreateDirectory(systemDir);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a folder picker and returns the chosen path, or null on cancel. A suggestion is
    /// trimmed of trailing separators and used only if it exists.
    /// </summary>
    private static string? PromptSelectGameFolder(string? suggestedFolder = null)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Selecione a pasta raiz do Lineage 2 (contém System, Textures, etc.)"
        };
        if (!string.IsNullOrWhiteSpace(suggestedFolder))
        {
            var suggested = suggestedFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (Directory.Exists(suggested))
            {
                dialog.FolderName = suggested;
            }
        }
        var result = dialog.ShowDialog();
        if (result != true)
        {
            return null;
        }
        return dialog.FolderName;
    }

    /// <summary>
    /// Shows an intro box, then loops on the folder picker until a folder passes validation or the
    /// user cancels. Each rejected pick becomes the next suggestion. The work is synchronous, and
    /// the task comes back already completed.
    /// </summary>
    private Task<string?> TryPromptInstallPathFirstRunAsync(string? installPath)
    {
        var intro = MessageBox.Show(
            this,
            "Primeira execução do launcher.\n\nSelecione a pasta raiz do cliente (System, Textures, etc.).",
            "Pasta de instalação",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information);
        if (intro != MessageBoxResult.OK)
        {
            return Task.FromResult<string?>(null);
        }

        while (true)
        {
            var picked = PromptSelectGameFolder(installPath);
            if (string.IsNullOrWhiteSpace(picked))
            {
                return Task.FromResult<string?>(null);
            }
            var full = Path.GetFullPath(picked.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (TryValidateInstallPathCanCreateGameLayout(full))
            {
                return Task.FromResult<string?>(full);
            }
            MessageBox.Show(
                this,
                "Não foi possível acessar/gravar nesta pasta. Escolha outra.",
                "Pasta inválida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            installPath = full;
        }
    }

    /// <summary>
    /// Swaps the download panel for the in-window path prompt and returns a task that finishes when
    /// the prompt is confirmed, cancelled or the window closes.
    /// </summary>
    private Task<string?> ShowInstallPathOverlayAsync(string? initialPath)
    {
        _installPathOverlayTcs = new TaskCompletionSource<string?>();
        InstallPathOverlayPathTextBox.Text = initialPath ?? "";
        InstallPathOverlayError.Text = "";
        InstallPathOverlayError.Visibility = Visibility.Collapsed;
        NormalDownloadArea.Visibility = Visibility.Collapsed;
        InstallPathPromptArea.Visibility = Visibility.Visible;
        ProgressBarCanvas.Visibility = Visibility.Collapsed;
        SetStatus("");
        SetTransferDetail(0, 0, 0);
        SetProgress(0);
        // Focus is deferred to ContextIdle so the text box is visible and laid out before it takes
        // focus and selects its text.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ContextIdle,
            new Action(() =>
            {
                InstallPathOverlayPathTextBox.Focus();
                InstallPathOverlayPathTextBox.SelectAll();
            }));
        return _installPathOverlayTcs.Task;
    }

    /// <summary>
    /// Restores the panels before completing the task, so awaiting code resumes with the normal
    /// layout back. Clearing the field turns a later close into a no-op.
    /// </summary>
    private void CloseInstallPathOverlay(string? path)
    {
        InstallPathPromptArea.Visibility = Visibility.Collapsed;
        NormalDownloadArea.Visibility = Visibility.Visible;
        ProgressBarCanvas.Visibility = Visibility.Visible;
        _installPathOverlayTcs?.TrySetResult(path);
        _installPathOverlayTcs = null;
    }

    /// <summary>
    /// Browse only fills the text box; the path is validated only when confirmed.
    /// </summary>
    private void InstallPathOverlayBrowse_Click(object sender, RoutedEventArgs e)
    {
        var current = InstallPathOverlayPathTextBox.Text.Trim();
        var initial = string.IsNullOrEmpty(current) ? null : current;
        var picked = PromptSelectGameFolder(initial);
        if (!string.IsNullOrWhiteSpace(picked))
        {
            InstallPathOverlayPathTextBox.Text = picked;
        }
    }

    /// <summary>
    /// Each failure shows an error and leaves the overlay open. The path is made absolute, then
    /// checked with the same System-folder test.
    /// </summary>
    private void InstallPathOverlayConfirm_Click(object sender, RoutedEventArgs e)
    {
        var raw = InstallPathOverlayPathTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            InstallPathOverlayError.Text = "Informe o caminho ou use Procurar…";
            InstallPathOverlayError.Visibility = Visibility.Visible;
            return;
        }
        string full;
        try
        {
            // GetFullPath throws for malformed paths such as ones with invalid characters.
            full = Path.GetFullPath(raw);
        }
        catch
        {
            InstallPathOverlayError.Text = "Caminho inválido.";
            InstallPathOverlayError.Visibility = Visibility.Visible;
            return;
        }
        if (!TryValidateInstallPathCanCreateGameLayout(full))
        {
            InstallPathOverlayError.Text = "Não foi possível gravar aqui. Verifique unidade e permissões.";
            InstallPathOverlayError.Visibility = Visibility.Visible;
            return;
        }
        CloseInstallPathOverlay(full);
    }

    private void InstallPathOverlayCancel_Click(object sender, RoutedEventArgs e)
    {
        CloseInstallPathOverlay(null);
    }

    /// <summary>
    /// Returns the path right away when it validates and no pick is forced. Otherwise it asks
    /// Yes/No in a loop: No or a cancelled picker returns null, and a valid pick is saved to config
    /// and returned.
    /// </summary>
    private Task<string?> TryPrepareInstallPathWithUserPromptAsync(string installPath, bool forceUserToPickFolder = false)
    {
        var validate = TryValidateInstallPathCanCreateGameLayout(installPath);
        if (!forceUserToPickFolder && validate)
        {
            return Task.FromResult<string?>(installPath);
        }
        // The wording depends on why a prompt is needed: the folder is unreachable, or it is
        // reachable but has no game files.
        var message = !validate
            ? "A pasta de instalação não está acessível (unidade inexistente, rede desligada ou caminho inválido). Escolha a pasta raiz do cliente."
            : "Arquivos do jogo não encontrados. Selecione a pasta raiz correta do Lineage 2 (onde está ou ficará a pasta System com l2.exe / l2.bin).";
        while (true)
        {
            var confirm = MessageBox.Show(
                this,
                message + "\n\nDeseja selecionar a pasta agora?",
                "Pasta de instalação",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                return Task.FromResult<string?>(null);
            }
            var picked = PromptSelectGameFolder(installPath);
            if (string.IsNullOrWhiteSpace(picked))
            {
                return Task.FromResult<string?>(null);
            }
            var full = Path.GetFullPath(picked.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (TryValidateInstallPathCanCreateGameLayout(full))
            {
                _config.InstallPath = full;
                SaveConfig();
                return Task.FromResult<string?>(full);
            }
            MessageBox.Show(
                this,
                "Não foi possível acessar/gravar nesta pasta. Escolha outra.",
                "Pasta inválida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            installPath = full;
        }
    }

    /// <summary>
    /// Walks the InnerException chain, checking every inner exception of an AggregateException
    /// recursively. It counts missing-directory or missing-drive exceptions, or an IOException
    /// whose message contains an English phrase about a missing path part, as an install-path
    /// problem.
    /// </summary>
    private static bool IsLikelyInstallPathError(Exception? ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is AggregateException agg)
            {
                foreach (var inner in agg.InnerExceptions)
                {
                    if (IsLikelyInstallPathError(inner))
                    {
                        return true;
                    }
                }
                // Skips the type checks for the aggregate itself; moving on to its InnerException
                // only revisits the first inner exception, which has already been checked.
                continue;
            }
            if (e is DirectoryNotFoundException or DriveNotFoundException)
            {
                return true;
            }
            if (e is IOException io && io.Message.Contains("Could not find a part of the path", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A normal update: needs a configured manifest URL and a usable folder, cancels any earlier
    /// run, then runs the service. A path-like failure gets one retry in a newly picked folder.
    /// </summary>
    private async Task StartUpdateAsync()
    {
        _filesSkippedDueToUse.Clear();
        var url = _config.Server.UpdateJsonUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            SetStatus("URL de atualização não configurada no config.json");
            // Every early exit resets both flags and locks start, so the UI never shows a run that
            // did not begin.
            _updateInProgress = false;
            _updateCompleted = false;
            LockStartButton();
            return;
        }

        // Can persist the launcher folder as install path when none is configured.
        var installPath = GetEffectiveInstallPath();
        var resolved = await TryPrepareInstallPathWithUserPromptAsync(installPath);
        if (resolved == null)
        {
            SetStatus("Pasta do jogo não configurada. Defina install_path no config.json ou tente novamente.");
            _updateInProgress = false;
            _updateCompleted = false;
            LockStartButton();
            return;
        }

        installPath = resolved;
        // If the folder cannot be created, the user gets one more pick; declining reports the
        // original creation error.
        if (!Directory.Exists(installPath))
        {
            try
            {
                Directory.CreateDirectory(installPath);
            }
            catch (Exception ex)
            {
                var pickedAfter = await TryPrepareInstallPathWithUserPromptAsync(installPath);
                if (pickedAfter == null)
                {
                    SetStatus("Erro ao criar pasta: " + ex.Message);
                    _updateInProgress = false;
                    _updateCompleted = false;
                    LockStartButton();
                    return;
                }
                installPath = pickedAfter;
            }
        }

        // Cancels the previous run first; the local copy lets this run's catch blocks notice that
        // a newer run has replaced the field.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var cts = _cts;
        _updateInProgress = true;
        _updateCompleted = false;
        LockStartButton();

        // An empty or missing extension list is passed as null.
        var verifyExt = _config.VerifyExtensions?.Count > 0 ? _config.VerifyExtensions : null;
        try
        {
            await _updateService.RunUpdateAsync(url, installPath, verifyExt, false, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a newer run, which now owns the status and the flags.
            if (cts != _cts) return;
            SetStatus("Atualização pausada.");
            SetTransferDetail(0, 0, 0);
            _updateInProgress = false;
            LockStartButton();
        }
        catch (Exception ex) when (IsLikelyInstallPathError(ex))
        {
            SetStatus("Não foi possível acessar a pasta do jogo. Escolha o local correto...");
            var pickedRetry = await TryPrepareInstallPathWithUserPromptAsync(installPath);
            if (pickedRetry == null)
            {
                SetStatus("Erro: " + ex.Message);
                SetTransferDetail(0, 0, 0);
                _updateInProgress = false;
                LockStartButton();
                return;
            }
            installPath = pickedRetry;
            try
            {
                await _updateService.RunUpdateAsync(url, installPath, verifyExt, false, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                if (cts != _cts) return;
                SetStatus("Atualização pausada.");
                SetTransferDetail(0, 0, 0);
                _updateInProgress = false;
                LockStartButton();
            }
            catch (Exception ex2)
            {
                SetStatus("Erro: " + ex2.Message);
                SetTransferDetail(0, 0, 0);
                _updateInProgress = false;
                LockStartButton();
            }
        }
        catch (Exception ex)
        {
            SetStatus("Erro: " + ex.Message);
            SetTransferDetail(0, 0, 0);
            _updateInProgress = false;
            LockStartButton();
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper so the synchronous action dispatch can start an update.
    /// </summary>
    private void StartUpdate()
    {
        _ = StartUpdateAsync();
    }

    private void StartFullDownload()
    {
        _ = StartFullDownloadAsync();
    }

    /// <summary>
    /// A full check: resolves the folder, cancels any earlier run, gets the full-system URL from
    /// cache or by loading the manifest, then runs the service with that URL and the fourth
    /// argument set to true.
    /// </summary>
    private async Task StartFullDownloadAsync()
    {
        _filesSkippedDueToUse.Clear();
        var installPath = GetEffectiveInstallPath();
        var resolved = await TryPrepareInstallPathWithUserPromptAsync(installPath);
        if (resolved == null)
        {
            SetStatus("Pasta do jogo não configurada. Defina install_path no config.json ou tente novamente.");
            _updateInProgress = false;
            LockStartButton();
            return;
        }

        installPath = resolved;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var cts = _cts;
        // Flags are set before the manifest fetch, so start stays locked and File stays blocked
        // while it loads.
        _updateInProgress = true;
        _updateCompleted = false;
        LockStartButton();
        // Reuses the URL that an earlier run's ManifestLoaded stored, which avoids a second
        // manifest request.
        var fullSystemUrl = _fullSystemUrl;
        if (string.IsNullOrWhiteSpace(fullSystemUrl))
        {
            var url = _config.Server.UpdateJsonUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                SetStatus("URL de atualização não configurada no config.json");
                _updateInProgress = false;
                LockStartButton();
                return;
            }

            SetStatus("Carregando manifest para Full Check...");
            try
            {
                fullSystemUrl = await _updateService.GetFullSystemUrlAsync(url, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancelled by a newer run, which now owns the status and the flags.
                if (cts != _cts) return;
                SetStatus("Operação cancelada.");
                _updateInProgress = false;
                LockStartButton();
                return;
            }

            if (string.IsNullOrWhiteSpace(fullSystemUrl))
            {
                SetStatus("Não foi possível obter o manifest completo.");
                _updateInProgress = false;
                LockStartButton();
                return;
            }

            // Cached only when non-blank, so a failed fetch is tried again next time.
            _fullSystemUrl = fullSystemUrl;
        }

        SetStatus("Iniciando full check...");

        var verifyExt = _config.VerifyExtensions?.Count > 0 ? _config.VerifyExtensions : null;
        try
        {
            await _updateService.RunUpdateAsync(fullSystemUrl, installPath, verifyExt, true, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            if (cts != _cts) return;
            SetStatus("Atualização pausada.");
            SetTransferDetail(0, 0, 0);
            _updateInProgress = false;
            LockStartButton();
        }
        catch (Exception ex) when (IsLikelyInstallPathError(ex))
        {
            SetStatus("Não foi possível acessar a pasta do jogo. Escolha o local correto...");
            var pickedRetry = await TryPrepareInstallPathWithUserPromptAsync(installPath);
            if (pickedRetry == null)
            {
                SetStatus("Erro: " + ex.Message);
                SetTransferDetail(0, 0, 0);
                _updateInProgress = false;
                LockStartButton();
                return;
            }
            installPath = pickedRetry;
            try
            {
                await _updateService.RunUpdateAsync(fullSystemUrl, installPath, verifyExt, true, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                if (cts != _cts) return;
                SetStatus("Atualização pausada.");
                SetTransferDetail(0, 0, 0);
                _updateInProgress = false;
                LockStartButton();
            }
            catch (Exception ex2)
            {
                SetStatus("Erro: " + ex2.Message);
                SetTransferDetail(0, 0, 0);
                _updateInProgress = false;
                LockStartButton();
            }
        }
        catch (Exception ex)
        {
            SetStatus("Erro: " + ex.Message);
            SetTransferDetail(0, 0, 0);
            _updateInProgress = false;
            LockStartButton();
        }
    }

    /// <summary>
    /// Service events can come from other threads; InvokeAsync queues the UI update without
    /// blocking the caller.
    /// </summary>
    private void OnProgressChanged(string text)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            SetStatus(text);
            TrySetCurrentFileFromProgressText(text);
        }, System.Windows.Threading.DispatcherPriority.Normal);
    }

    private void OnDownloadProgressChanged(long current, long total)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            // Percent of bytes done, e.g. 25 MB of 100 MB gives 25; an unknown or zero total gives
            // 0.
            var percent = total > 0 ? (double)current / total * 100 : 0;
            SetProgress(percent);
            SetTransferDetail(current, total, percent);
        }, System.Windows.Threading.DispatcherPriority.Normal);
    }

    /// <summary>
    /// Invoke blocks the raising thread until the UI state is updated. Completion records the
    /// executable folder, saves config, optionally registers the file extension, fills the bar and
    /// unlocks start.
    /// </summary>
    private void OnUpdateCompleted(string baseDir)
    {
        Dispatcher.Invoke(() =>
        {
            _baseDir = baseDir;
            _updateInProgress = false;
            _updateCompleted = true;
            SaveConfig();
            if (_config.RegistrySetup)
            {
                RegistrySetup.SetupBinExtension();
            }
            SetProgress(100);
            SetTransferDetail(0, 0, 0);
            // The summary depends on the skipped-file list from OnFilesSkippedDueToUse earlier in
            // the same run; the list is reset when each run starts.
            SetStatus(_filesSkippedDueToUse.Count > 0
                ? "Atualização concluída com pendências. Clique START para jogar."
                : "Atualização concluída. Clique START para jogar.");
            UnlockStartButton();
            if (_filesSkippedDueToUse.Count > 0)
            {
                var preview = string.Join(Environment.NewLine, _filesSkippedDueToUse.Select(f => $" - {f}"));
                MessageBox.Show(
                    this,
                    $"Alguns arquivos estavam em uso e não foram atualizados nesta execução:{Environment.NewLine}{Environment.NewLine}{preview}{Environment.NewLine}{Environment.NewLine}Feche o jogo/processos relacionados e execute o launcher novamente para concluir.",
                    "Arquivos não atualizados",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                _filesSkippedDueToUse.Clear();
            }
        });
    }

    /// <summary>
    /// Removes case-insensitive duplicates and sorts for the warning: for example, "b.dat",
    /// "a.dll", "A.DLL" become a.dll, b.dat, keeping the first spelling of each.
    /// </summary>
    private void OnFilesSkippedDueToUse(IReadOnlyList<string> files)
    {
        Dispatcher.Invoke(() =>
        {
            _filesSkippedDueToUse = files
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        });
    }

    /// <summary>
    /// A reported failure resets both flags, drops pending skipped files and locks start, so only a
    /// later successful run can unlock it.
    /// </summary>
    private void OnUpdateFailed(string message)
    {
        Dispatcher.Invoke(() =>
        {
            _updateInProgress = false;
            _updateCompleted = false;
            _filesSkippedDueToUse.Clear();
            SetTransferDetail(0, 0, 0);
            SetStatus("Erro: " + message);
            LockStartButton();
        });
    }

    /// <summary>
    /// A null URL is stored as empty; the status changes only when a real URL arrived.
    /// </summary>
    private void OnManifestLoaded(string fullSystemUrl)
    {
        Dispatcher.Invoke(() =>
        {
            _fullSystemUrl = fullSystemUrl ?? "";
            if (!string.IsNullOrWhiteSpace(_fullSystemUrl))
            {
                SetStatus("Manifest carregado. Validando arquivos...");
            }
        });
    }

    private void TrySetCurrentFileFromProgressText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        const string downloadPrefix = "Baixando ";
        const string extractPrefix = "Extraindo ";
        if (text.StartsWith(downloadPrefix, StringComparison.OrdinalIgnoreCase))
        {
            _ = text[downloadPrefix.Length..].Trim().TrimEnd('.');
            return;
        }
        if (text.StartsWith(extractPrefix, StringComparison.OrdinalIgnoreCase))
        {
            _ = text[extractPrefix.Length..].Trim().TrimEnd('.');
        }
    }

    /// <summary>
    /// Launches the game from _baseDir. If it is empty, the folder is resolved again from config; a
    /// failed resolve keeps start locked, and the out argument leaves _baseDir empty.
    /// </summary>
    private void StartGame()
    {
        if (string.IsNullOrWhiteSpace(_baseDir))
        {
            var installPath = GetEffectiveInstallPath();
            var exeName = string.IsNullOrWhiteSpace(_config.Game.ExePath) ? "l2.exe" : _config.Game.ExePath.Trim();
            if (!TryResolveBaseDirForGame(installPath, exeName, out _baseDir))
            {
                SetStatus("Jogo ainda não está pronto. Aguarde o download.");
                LockStartButton();
                return;
            }
        }
        try
        {
            if (_config.RegistrySetup)
            {
                RegistrySetup.SetupBinExtension();
            }
            // GameLauncher gets the executable folder and the game section of config.
            GameLauncher.StartGame(_baseDir, _config.Game);
            SetStatus("Iniciando jogo...");
            // Closing is deferred to ApplicationIdle so this handler finishes and the status is
            // shown first; OnClosed then cancels any run that is still going.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => Close()));
        }
        catch (Exception ex)
        {
            SetStatus("Erro ao iniciar jogo: " + ex.Message);
        }
    }

    /// <summary>
    /// Besides the flag and image, drops any recorded press and capture on the start image, so a
    /// press held while it locks cannot complete into a click.
    /// </summary>
    private void LockStartButton()
    {
        _startLocked = true;
        _pressedButtons.Remove(StartButtonImage);
        StartButtonImage.ReleaseMouseCapture();
        SetImage(StartButtonImage, StartBlockedSource);
    }

    /// <summary>
    /// Restores only the default image; the hover image appears on the next mouse enter, even if
    /// the pointer is already over the button.
    /// </summary>
    private void UnlockStartButton()
    {
        _startLocked = false;
        if (_buttonStates.TryGetValue(StartButtonImage, out var state))
        {
            SetImage(StartButtonImage, state.DefaultSource);
        }
    }

    /// <summary>
    /// Converts bytes to MiB with two decimals, clamping negatives to zero: 1572864 gives "1.50".
    /// </summary>
    private static string FormatMb(double bytes)
    {
        return (Math.Max(0, bytes) / 1048576d).ToString("0.00");
    }

    /// <summary>
    /// Shows nothing when the total is unknown or zero. The percent is floored, so 33.9 shows as
    /// 33%.
    /// </summary>
    private void SetTransferDetail(double currentBytes, double totalBytes, double percent)
    {
        if (totalBytes <= 0)
        {
            TransferDetailTextBlock.Text = "";
            return;
        }
        TransferDetailTextBlock.Text = $"Baixando arquivos... {FormatMb(currentBytes)} MB / {FormatMb(totalBytes)} MB ({Math.Floor(percent)}%)";
    }

    private void SetStatus(string status)
    {
        StatusTextBlock.Text = status;
    }

    /// <summary>
    /// Clamps to 0–100 and scales the fill. A tiny non-zero value such as 0.05% gives width 0.451,
    /// so the fill is forced to 1 for visibility while the pointer stays hidden, since width is
    /// still below 1.
    /// </summary>
    private void SetProgress(double percent)
    {
        var normalized = Math.Max(0, Math.Min(100, percent));
        var width = ProgressInnerWidth * (normalized / 100);
        ProgressFillImage.Width = width < 1 && normalized > 0 ? 1 : width;
        if (width < 1)
        {
            ProgressPointerImage.Visibility = Visibility.Collapsed;
            return;
        }
        ProgressPointerImage.Visibility = Visibility.Visible;
        Canvas.SetLeft(ProgressPointerImage, 14 + width - ProgressPointerOffset);
    }

    /// <summary>
    /// Shell execution hands the URL to the system's default handler; any failure only updates the
    /// status.
    /// </summary>
    private void OpenExternal(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            SetStatus("Falha ao abrir link externo.");
        }
    }

    /// <summary>
    /// Blocked while a run is active. Cancelling the overlay revalidates the saved folder if there
    /// is one, and otherwise leaves start locked and points to the File button. A confirmed folder
    /// is saved before the update starts.
    /// </summary>
    private async Task SelectInstallFolderFromButtonAsync()
    {
        if (_updateInProgress)
        {
            SetStatus("Atualização em andamento...");
            return;
        }

        var initial = string.IsNullOrWhiteSpace(_config.InstallPath)
            ? GetInstallPathCandidateOrLauncherFolder()
            : _config.InstallPath;
        var picked = await ShowInstallPathOverlayAsync(initial);
        if (string.IsNullOrWhiteSpace(picked))
        {
            if (!string.IsNullOrWhiteSpace(_config.InstallPath))
            {
                SetStatus("Revalidando arquivos...");
                await StartUpdateAsync();
            }
            else
            {
                SetProgress(0);
                SetTransferDetail(0, 0, 0);
                SetStatus("Selecione a pasta de instalação pelo botão File.");
                LockStartButton();
            }
            return;
        }
        _config.InstallPath = picked;
        SaveConfig();
        SetStatus("Pasta confirmada. Verificando arquivos...");
        await StartUpdateAsync();
    }

    /// <summary>
    /// Completes a pending overlay with null so awaiting code resumes instead of waiting forever,
    /// then cancels and disposes the shared token source to stop any running update.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (_installPathOverlayTcs != null)
        {
            InstallPathPromptArea.Visibility = Visibility.Collapsed;
            NormalDownloadArea.Visibility = Visibility.Visible;
            ProgressBarCanvas.Visibility = Visibility.Visible;
            _installPathOverlayTcs.TrySetResult(null);
            _installPathOverlayTcs = null;
        }
        _cts?.Cancel();
        _cts?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Action key plus the three image sources registered for one button image.
    /// </summary>
    private sealed record ButtonState(string Action, string DefaultSource, string HoverSource, string PressedSource);
}
