using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Evvanex.App.Theming;
using Serilog;

namespace Evvanex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts out completed, so an external exit with no save in flight goes on at once.
    /// </summary>
    private Task _pendingPrefsSave = Task.CompletedTask;

    public MainWindow()
    {
        // The saved theme has to be in the application resources before the first paint; the
        // preferences file is small and local, so reading it here does not hold the start up.
        var prefs = AppServices.PrefsStore.LoadAsync().GetAwaiter().GetResult();
        AppTheme.Apply(Application.Current, prefs.DarkMode);

        InitializeComponent();
        Title = AppUiStrings.AppName(prefs.AppLanguage);

        SourceInitialized += (_, _) => AppTheme.ApplySystemTitleBar(this);
        // The handler is async void. An exception from the update check is raised on the
        // dispatcher, where App logs it.
        Loaded += async (_, _) => await PromptForUpdateAsync();
    }

    /// <summary>
    /// Another process (the installer, during an update) asked the app to exit: let a pending
    /// preferences write finish, then close like the user would.
    /// </summary>
    public async Task RequestGracefulExitFromExternalAsync()
    {
        Log.Information("Exit requested by another process; closing.");
        try
        {
            // A failed save is only logged, and the exit goes ahead.
            await _pendingPrefsSave;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Saving preferences before exit failed");
        }

        Close();
        // Shutdown ends the application even if closing the main window alone would not.
        Application.Current.Shutdown(0);
    }

    private async Task PromptForUpdateAsync()
    {
        var current = EvvanexAppVersion.Current;
        var check = await UpdateChecker.CheckAsync(AppServices.Http, current);
        var latest = check?.Latest;
        // A failed check (null) or no newer release shows nothing.
        if (latest is null || !UpdateChecker.IsNewerThan(latest.Version, current))
        {
            return;
        }

        var prefs = await AppServices.PrefsStore.LoadAsync();
        // A release the user already declined is not offered again. The version strings are
        // compared case-insensitively.
        if (string.Equals(prefs.LastDismissedUpdateVersion, latest.Version, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Log.Information("Update {Latest} available (installed {Current})", latest.Version, current);
        var lang = prefs.AppLanguage;
        var answer = MessageBox.Show(
            this,
            AppUiStrings.UpdateAvailableBody(lang, current, latest.Version),
            AppUiStrings.UpdateAvailableTitle(lang),
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (answer == MessageBoxResult.Yes)
        {
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser. The started
                // process is not tracked, so it is disposed at once.
                Process.Start(new ProcessStartInfo(latest.Url) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                Log.Warning(ex, "Could not open the release page {Url}", latest.Url);
            }

            return;
        }

        // Only this version is skipped: a newer release prompts again.
        _pendingPrefsSave = RememberDismissedUpdateAsync(latest.Version);
        await _pendingPrefsSave;
    }

    private static async Task RememberDismissedUpdateAsync(string version)
    {
        // Preferences are loaded again just before the write, so settings saved since the earlier
        // load are kept.
        var prefs = await AppServices.PrefsStore.LoadAsync();
        prefs.LastDismissedUpdateVersion = version;
        await AppServices.PrefsStore.SaveAsync(prefs);
    }
}
