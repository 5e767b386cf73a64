/*
 * Lists the games named in launcher.json beside the program, each with the megabytes its install
 * owns, and plays or uninstalls the one selected. InstallPath is the only place that turns a game
 * into its folder under the per-user data folder, so the list, Play, Uninstall and the shortcuts
 * all agree. Once loaded, the window may hand over to a newer launcher and close.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace LantaVia;

/// <summary>The launcher window: the games with their footprint, Play, Uninstall, and the
/// launcher's update check at start.</summary>
public partial class MainWindow : Window
{
    private readonly string dataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LantaVia");
    private readonly Settings settings;

    public MainWindow()
    {
        InitializeComponent();
        Directory.CreateDirectory(dataFolder);
        settings = JsonSerializer.Deserialize<Settings>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json"))) ?? new();
        foreach (var game in settings.Games)
        {
            // Each game is tried on its own, so a failing shortcut leaves the other games and the
            // window unaffected.
            try { Shortcuts.EnsureOnce(game, InstallPath(game), dataFolder); } catch (Exception) { }
        }
        // FindIndex gives -1 when --game names no listed game, and Math.Max turns that into the
        // first game.
        ShowGames(Math.Max(0, settings.Games.FindIndex(g => g.Id == App.StartGame)));
    }

    /// <summary>What launcher.json beside the launcher holds.</summary>
    private sealed class Settings
    {
        public string UpdateFeed { get; set; } = "";
        public List<GameConfig> Games { get; set; } = [];
    }

    /// <summary>
    /// The rows are built from settings.Games in the same order, so a row index is also the game's
    /// index.
    /// </summary>
    private GameConfig? Selected => Games.SelectedIndex >= 0 ? settings.Games[Games.SelectedIndex] : null;

    private string InstallPath(GameConfig game) => Path.Combine(dataFolder, "games", game.Id);

    /// <summary>Lists the games with the size of what each install owns, and selects one.</summary>
    private void ShowGames(int selected)
    {
        // Dividing by 1048576 turns bytes into MB, so 5,242,880 bytes shows as 5.0 MB.
        Games.ItemsSource = settings.Games
            .Select(g => $"{g.Name}    {Uninstaller.InstalledBytes(InstallPath(g), g) / 1048576.0:0.0} MB")
            .ToList();
        Games.SelectedIndex = selected;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (App.SkipLauncherUpdate || string.IsNullOrEmpty(settings.UpdateFeed))
        {
            return;
        }
        try
        {
            // True means a newer launcher is staged and started, and this one must exit so that
            // launcher can copy itself over it.
            if (await LauncherUpdater.UpdateAsync(settings.UpdateFeed))
            {
                Application.Current.Shutdown();
            }
        }
        catch (Exception error)
        {
            Status.Text = "The launcher could not check for an update: " + error.Message;
        }
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } game)
        {
            return;
        }
        string folder = InstallPath(game);
        string exe = Path.Combine(folder, game.ExeName);
        if (!File.Exists(exe))
        {
            Status.Text = game.Name + " is not installed.";
            return;
        }
        // The using disposes only this process handle, and the game keeps running.
        using var _ = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = folder });
        Status.Text = "Started " + game.Name + ".";
    }

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } game)
        {
            return;
        }
        try
        {
            // The file work runs off the UI thread, and the shortcut is removed only when
            // Uninstall returns without throwing.
            int removed = await Task.Run(() => Uninstaller.Uninstall(InstallPath(game), game));
            Shortcuts.RemoveForGame(game, dataFolder);
            Status.Text = $"Removed {removed} files of {game.Name}.";
        }
        catch (Exception error)
        {
            Status.Text = error.Message;
        }
        // The index is read before ShowGames rebuilds the list, so the same game stays selected,
        // and sizes refresh after a failure too.
        ShowGames(Games.SelectedIndex);
    }
}
