/*
 * Starts the launcher either as a one-shot updater or normally. With the update flag it checks its
 * arguments and its own executable, waits for the old launcher process to exit, applies the update
 * and shuts down. Otherwise it stores command-line options in static properties, clears update
 * staging and opens the main window.
 */
using System.Windows;

namespace LantaVia;

public partial class App : Application
{
    public static bool SkipLauncherUpdate { get; private set; }
    public static string? StartGame { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.FirstOrDefault() == "--apply-launcher-update")
        {
            // No window opens on this path, so the app keeps running until the explicit Shutdown
            // below.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                // Expected arguments are the flag, the target launcher path, the parent process
                // id, and then two values passed to VerifyExecutable.
                if (e.Args.Length != 5 || !int.TryParse(e.Args[2], out var parentId))
                    throw new System.IO.InvalidDataException("Invalid launcher update request.");
                var source = Environment.ProcessPath
                    ?? throw new System.IO.IOException("Cannot locate the updater.");
                LauncherUpdater.VerifyExecutable(source, e.Args[3], e.Args[4]);
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, and the
                    // catch below treats that as the parent having already exited.
                    using var parent = System.Diagnostics.Process.GetProcessById(parentId);
                    try
                    {
                        // A running parent whose main module is not the target path stops the
                        // update; reading MainModule can fail once the parent exits, and only in
                        // that case is the failure ignored.
                        if (!parent.HasExited && !string.Equals(parent.MainModule?.FileName,
                                e.Args[1], StringComparison.OrdinalIgnoreCase))
                            throw new System.IO.InvalidDataException(
                                "The launcher update target does not match the running launcher.");
                    }
                    catch (InvalidOperationException) when (parent.HasExited) { }
                    catch (System.ComponentModel.Win32Exception) when (parent.HasExited) { }
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    // If the parent is still running after 60 seconds, the wait throws
                    // OperationCanceledException, which reaches the message box, and no update is
                    // applied.
                    await parent.WaitForExitAsync(timeout.Token);
                }
                catch (ArgumentException) { }
                await LauncherUpdater.ApplyAsync(source, e.Args[1], LauncherUpdater.Launch);
            }
            catch (Exception error)
            {
                MessageBox.Show("The launcher update could not finish. Close any other launcher windows and try again.\n\n"
                    + error.Message, "Launcher update", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Shutdown();
            return;
        }
        // These are set before the main window is created; a "--game" with nothing after it leaves
        // StartGame null.
        SkipLauncherUpdate = e.Args.Contains("--skip-launcher-update-once");
        var game = Array.IndexOf(e.Args, "--game");
        if (game >= 0 && game + 1 < e.Args.Length) StartGame = e.Args[game + 1];
        // Cleanup failures are ignored so that startup continues.
        try { LauncherUpdater.CleanStaging(AppContext.BaseDirectory); } catch { }
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
