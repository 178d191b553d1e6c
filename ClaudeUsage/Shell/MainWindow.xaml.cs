/*
 * The app's window: the dashboard, sessions and settings pages in one frame and the update banner
 * above them. Its bounds are restored from the settings before it first shows and saved when it
 * closes. Each page shown is stored, and the window opens on it when the settings ask for that.
 * Closing only hides it to the tray, unless the tray's exit is under way.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ClaudeUsage.Features.Dashboard;
using ClaudeUsage.Features.Sessions;
using ClaudeUsage.Features.Settings;
using ClaudeUsage.Infrastructure.Settings;
using ClaudeUsage.Infrastructure.Tray;

namespace ClaudeUsage.Shell;

public partial class MainWindow : Window
{
    private readonly DashboardPage _dashboard;
    private readonly SessionsPage _sessions;
    private readonly SettingsPage _settingsPage;
    private readonly UserSettingsService _settings;
    private readonly TrayService _tray;

    public MainWindow(
        UpdateBannerViewModel banner,
        DashboardPage dashboard,
        SessionsPage sessions,
        SettingsPage settingsPage,
        UserSettingsService settings,
        TrayService tray)
    {
        Banner = banner;
        _dashboard = dashboard;
        _sessions = sessions;
        _settingsPage = settingsPage;
        _settings = settings;
        _tray = tray;
        DataContext = this;
        InitializeComponent();
        WindowBoundsKeeper.Restore(this, settings.MainWindowBounds);
        Pages.Navigated += (_, e) => _settings.LastTab = e.Content.GetType().Name;
        var lastTab = settings.RememberLastTab ? settings.LastTab : null;
        if (lastTab == nameof(SettingsPage)) ShowSettings();
        else Pages.Navigate(lastTab == nameof(SessionsPage) ? sessions : dashboard);
        Loaded += async (_, _) =>
        {
            if (_settings.AutoCheckUpdates) await Banner.CheckForUpdateAsync();
        };
    }

    public UpdateBannerViewModel Banner { get; }

    /// <summary>Brings the window back from the tray, on the settings page when asked.</summary>
    public void ShowPage(bool settingsPage)
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        if (settingsPage) ShowSettings();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        _settings.MainWindowBounds = WindowBoundsKeeper.Capture(this);
        if (!_tray.IsExitRequested)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private void OnDashboardClick(object sender, RoutedEventArgs e) => Pages.Navigate(_dashboard);

    private void OnSessionsClick(object sender, RoutedEventArgs e) => Pages.Navigate(_sessions);

    private void OnSettingsClick(object sender, RoutedEventArgs e) => ShowSettings();

    private void ShowSettings()
    {
        Pages.Navigate(_settingsPage);
        // Finding Claude Code and reading its registrations runs once, when the settings first open.
        _settingsPage.ViewModel.ClaudeCode.LoadCommand.Execute(null);
    }
}
