/*
 * The entry point. Velopack's install and update hooks run first and may end the process there.
 * Then the data paths are picked, settings and cache are moved from the legacy folder, and the
 * database is migrated, as the MCP server does. The host registers every service, view model and
 * page; the main window, tray icon, saved theme, taskbar widget and usage forwarding are set up on
 * the UI thread before the hosted services (usage polling, transcript ingest, update checks) start.
 */
using System.Net.Http;
using System.Windows;
using ClaudeUsage.Data;
using ClaudeUsage.Features.Dashboard;
using ClaudeUsage.Features.Sessions;
using ClaudeUsage.Features.Settings;
using ClaudeUsage.Infrastructure.Claude;
using ClaudeUsage.Infrastructure.ClaudeCode;
using ClaudeUsage.Infrastructure.Forwarding;
using ClaudeUsage.Infrastructure.Settings;
using ClaudeUsage.Infrastructure.Taskbar;
using ClaudeUsage.Infrastructure.Theme;
using ClaudeUsage.Infrastructure.Transcripts;
using ClaudeUsage.Infrastructure.Tray;
using ClaudeUsage.Infrastructure.Update;
using ClaudeUsage.Infrastructure.Win32;
using ClaudeUsage.Ingest;
using ClaudeUsage.Shell;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Velopack;

namespace ClaudeUsage;

public partial class App : Application
{
    private IHost? _host;

    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
#if DEBUG
        var paths = DataPaths.Debug(localAppData);
#else
        var paths = DataPaths.Release(localAppData);
#endif

        var builder = Host.CreateApplicationBuilder();
        var services = builder.Services;
        services.AddClaudeUsageData(paths).AddClaudeUsageIngest();
        services.AddSingleton(new HttpClient());
        services.AddSingleton<ClaudeUsageReader>();
        services.AddSingleton<UsageCacheService>();
        services.AddSingleton<UsagePollingService>();
        services.AddHostedService(sp => sp.GetRequiredService<UsagePollingService>());
        services.AddHostedService<TranscriptIngestService>();
        services.AddSingleton<UsageForwarder>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddHostedService<UpdateScheduler>();
        services.AddSingleton<IProcessRunner, ProcessRunner>();
        services.AddSingleton<IExecutableLocator, ExecutableLocator>();
        services.AddSingleton<ClaudeCodeTargets>();
        services.AddSingleton<ClaudeCodeRegistrar>();
        services.AddSingleton(McpServerFile.BesideApp());
        services.AddSingleton(_ => new WindowsTheme());
        services.AddSingleton<AppThemeController>();
        services.AddSingleton<StartupService>();
        services.AddSingleton<UserSettingsService>();
        services.AddSingleton<TrayService>();
        services.AddSingleton<TaskbarWidgetService>();
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<SessionsViewModel>();
        services.AddSingleton<UpdateSectionViewModel>();
        services.AddSingleton<ClaudeCodeSectionViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<UpdateBannerViewModel>();
        services.AddSingleton<DashboardPage>();
        services.AddSingleton<SessionsPage>();
        services.AddSingleton<SettingsPage>();
        services.AddSingleton<MainWindow>();
        _host = builder.Build();

        var sp = _host.Services;
        LegacyDataMove.Run(DataPaths.LegacyRoot(localAppData), paths, sp.GetRequiredService<ILogger<App>>());
        UsageDatabase.Migrate(paths);

        var settings = sp.GetRequiredService<UserSettingsService>();
        var mainWindow = sp.GetRequiredService<MainWindow>();
        sp.GetRequiredService<TrayService>().Start(mainWindow);
        // Applied once the main window and the tray popup exist, so both take the saved theme.
        sp.GetRequiredService<AppThemeController>().Apply(ThemeResolver.ParseSetting(settings.Theme));
        var widget = sp.GetRequiredService<TaskbarWidgetService>();
        widget.OpenMainWindowRequested += (_, _) => mainWindow.ShowPage(settingsPage: false);
        widget.OpenSettingsRequested += (_, _) => mainWindow.ShowPage(settingsPage: true);
        widget.Start();
        var poller = sp.GetRequiredService<UsagePollingService>();
        var forwarder = sp.GetRequiredService<UsageForwarder>();
        poller.LatestChanged += async (_, _) => await forwarder.ForwardAsync(poller.Latest);
        mainWindow.Show();

        await _host.StartAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            _host.Services.GetRequiredService<IUpdateService>().ApplyPendingUpdateOnExit();
            _host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            // Disposing the host disposes the tray icon, the taskbar widget and the theme watchers.
            _host.Dispose();
        }
        base.OnExit(e);
    }
}
