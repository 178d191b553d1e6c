/*
 * Loads the saved settings into observable properties and pushes later changes from the page
 * straight to a backing service, so there is no separate save step. Each generated setter calls
 * its matching On…Changed hook, which either persists the value through the settings service,
 * toggles startup registration, or forwards it to the taskbar widget service. The time-bar colour
 * carries extra state: a preset list whose selection flags must follow the current colour, and a
 * popup flag that two commands open and close. The forwarding settings are persisted as well; their
 * state line comes from the usage forwarder. The nested section view models for updates and the
 * assistant are only exposed for binding.
 */
using ClaudeUsage.Data;
using ClaudeUsage.Infrastructure.Forwarding;
using ClaudeUsage.Infrastructure.Settings;
using ClaudeUsage.Infrastructure.Taskbar;
using ClaudeUsage.Infrastructure.Theme;
using ClaudeUsage.Infrastructure.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace ClaudeUsage.Features.Settings;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly UserSettingsService _settingsService;
    private readonly StartupService _startupService;
    private readonly TaskbarWidgetService _taskbarWidget;
    private readonly AppThemeController _themeController;
    private readonly UsageForwarder _forwarder;

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property whose setter raises change
    /// notification and then calls the On…Changed partial method below, but only when the new value
    /// differs from the old one.
    /// </summary>
    [ObservableProperty]
    private AppTheme _selectedTheme;

    [ObservableProperty]
    private bool _launchAtStartup;

    [ObservableProperty]
    private bool _showTaskbarWidget;

    [ObservableProperty]
    private bool _widgetLocked;

    [ObservableProperty]
    private WidgetMarkerColorMode _markerColorMode;

    [ObservableProperty]
    private StaleSessionAction _staleSessionAction;

    [ObservableProperty]
    private bool _showWidgetTimeBar;

    [ObservableProperty]
    private string _widgetTimeBarColor;

    [ObservableProperty]
    private bool _isTimeBarColorPopupOpen;

    [ObservableProperty]
    private TaskbarChoice _selectedTaskbar;

    [ObservableProperty]
    private bool _rememberLastTab;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ForwardActive))]
    [NotifyPropertyChangedFor(nameof(ForwardStatus))]
    private bool _forwardEnabled;

    [ObservableProperty]
    private string? _forwardFilePath;

    [ObservableProperty]
    private string? _forwardHttpUrl;

    public bool ForwardActive => _forwarder.Active;

    public string ForwardStatus => _forwarder.Status;

    public string SettingsPath { get; }

    /// <summary>The folder that the app runs from.</summary>
    public string AppBackupDirectory { get; } = AppContext.BaseDirectory;

    public IReadOnlyList<TaskbarChoice> AvailableTaskbars { get; }

    public IReadOnlyList<ColorPreset> ColorPresets { get; }

    /// <summary>
    /// Builds the fixed preset list and sets IsSelected on any preset whose hex equals the saved
    /// colour, ignoring case; a saved colour outside the list matches none, so no preset is marked.
    /// </summary>
    private static IReadOnlyList<ColorPreset> BuildPresets(string currentHex) =>
        [
            .. new[]
            {
                "#D93B3B", "#D9723B", "#D9A83B", "#C8D93B", "#72D93B", "#3BD975",
                "#3BD9C8", "#3BB4D9", "#3B72D9", "#6B3BD9", "#A83BD9", "#D93BAD",
                "#7A7A7A", "#3D3D3D", "#C8C8C8", "#FFFFFF", "#99888888",
            }.Select(h => new ColorPreset
            {
                Hex = h,
                IsSelected = string.Equals(h, currentHex, StringComparison.OrdinalIgnoreCase),
            }),
        ];

    public UpdateSectionViewModel Updates { get; }

    public ClaudeCodeSectionViewModel ClaudeCode { get; }

    public IReadOnlyList<AppTheme> AvailableThemes { get; } =
    [
        AppTheme.System,
        AppTheme.Light,
        AppTheme.Dark,
    ];

    public IReadOnlyList<MarkerColorModeOption> AvailableMarkerColorModes { get; } =
    [
        new(WidgetMarkerColorMode.Forecast, "Reichweite"),
        new(WidgetMarkerColorMode.Utilization, "Geschätzter Verbrauch"),
    ];

    public IReadOnlyList<StaleSessionActionOption> AvailableStaleSessionActions { get; } =
    [
        new(StaleSessionAction.Prompt, "Nur anzeigen"),
        new(StaleSessionAction.AutoLaunch, "Token automatisch auffrischen"),
    ];

    public sealed record MarkerColorModeOption(WidgetMarkerColorMode Mode, string Label);
    public sealed record StaleSessionActionOption(StaleSessionAction Mode, string Label);

    public SettingsViewModel(
        UpdateSectionViewModel updates,
        ClaudeCodeSectionViewModel claudeCode,
        UserSettingsService settingsService,
        StartupService startupService,
        TaskbarWidgetService taskbarWidget,
        AppThemeController themeController,
        UsageForwarder forwarder,
        DataPaths paths)
    {
        Updates = updates;
        ClaudeCode = claudeCode;
        _settingsService = settingsService;
        _startupService = startupService;
        _taskbarWidget = taskbarWidget;
        _themeController = themeController;
        _forwarder = forwarder;
        SettingsPath = paths.SettingsPath;

        // Assigning backing fields rather than properties skips the change hooks, so loading
        // neither writes values back to the services nor reapplies the theme.
        _selectedTheme = ThemeResolver.ParseSetting(_settingsService.Theme);
        _launchAtStartup = _startupService.IsEnabled;
        _showTaskbarWidget = _settingsService.ShowTaskbarWidget;
        _widgetLocked = _settingsService.WidgetLocked;
        _markerColorMode = _settingsService.MarkerColorMode;
        _staleSessionAction = _settingsService.StaleSessionAction;
        _showWidgetTimeBar = _settingsService.ShowWidgetTimeBar;
        _widgetTimeBarColor = _settingsService.WidgetTimeBarColor;
        // Presets are built after the colour is read, because their selection depends on it.
        ColorPresets = BuildPresets(_widgetTimeBarColor);
        AvailableTaskbars = _taskbarWidget.AvailableTaskbars();
        // Maps the stored taskbar identifier onto one of the taskbars that are currently
        // available.
        _selectedTaskbar = TaskbarChoices.Find(AvailableTaskbars, _settingsService.WidgetTaskbar);
        _rememberLastTab = _settingsService.RememberLastTab;
        _forwardEnabled = _settingsService.ForwardEnabled;
        _forwardFilePath = _settingsService.ForwardFilePath;
        _forwardHttpUrl = _settingsService.ForwardHttpUrl;
        _forwarder.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(ForwardActive));
            OnPropertyChanged(nameof(ForwardStatus));
        };
    }

    /// <summary>
    /// Recomputes every preset's flag, so the earlier selection is cleared when the colour moves
    /// off it.
    /// </summary>
    private void UpdateSelectedPreset(string currentHex)
    {
        foreach (var p in ColorPresets)
            p.IsSelected = string.Equals(p.Hex, currentHex, StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    private void ResetWidgetPosition()
    {
        _taskbarWidget.ResetWidgetPosition();
    }

    [RelayCommand]
    private void PickFile()
    {
        var dialog = new SaveFileDialog { Filter = "JSON (*.json)|*.json", DefaultExt = ".json", FileName = ForwardFilePath ?? "usage.json" };
        if (dialog.ShowDialog() == true)
            ForwardFilePath = dialog.FileName;
    }

    [RelayCommand]
    private void OpenTimeBarColorPopup()
    {
        IsTimeBarColorPopupOpen = true;
    }

    /// <summary>
    /// Closes the popup even when the picked colour equals the current one; in that case the colour
    /// hook does not run.
    /// </summary>
    [RelayCommand]
    private void PickPreset(ColorPreset preset)
    {
        WidgetTimeBarColor = preset.Hex;
        IsTimeBarColorPopupOpen = false;
    }

    /// <summary>
    /// Stores the theme as its enum name, which the constructor reads back through
    /// ThemeResolver.ParseSetting, then applies it at once.
    /// </summary>
    partial void OnSelectedThemeChanged(AppTheme value)
    {
        _settingsService.Theme = value.ToString();
        _themeController.Apply(value);
    }

    /// <summary>
    /// Startup state comes from StartupService rather than the settings store, both on load and
    /// here.
    /// </summary>
    partial void OnLaunchAtStartupChanged(bool value)
    {
        _startupService.Set(value);
    }

    partial void OnShowTaskbarWidgetChanged(bool value)
    {
        _taskbarWidget.SetEnabled(value);
    }

    partial void OnWidgetLockedChanged(bool value)
    {
        _taskbarWidget.SetLocked(value);
    }

    partial void OnMarkerColorModeChanged(WidgetMarkerColorMode value)
    {
        _taskbarWidget.SetMarkerColorMode(value);
    }

    /// <summary>
    /// This value is only persisted; unlike the widget options, no other service is told about it.
    /// </summary>
    partial void OnStaleSessionActionChanged(StaleSessionAction value)
    {
        _settingsService.StaleSessionAction = value;
    }

    partial void OnShowWidgetTimeBarChanged(bool value)
    {
        _taskbarWidget.SetShowTimeBar(value);
    }

    /// <summary>
    /// The widget receives the raw string, which may be a preset or any other value set on the
    /// property.
    /// </summary>
    partial void OnWidgetTimeBarColorChanged(string value)
    {
        _taskbarWidget.SetWidgetTimeBarColor(value);
        UpdateSelectedPreset(value);
    }

    /// <summary>
    /// A null selection is ignored, leaving the widget on its current taskbar.
    /// </summary>
    partial void OnSelectedTaskbarChanged(TaskbarChoice? value)
    {
        if (value is null)
            return;
        _taskbarWidget.SetTaskbar(value.MonitorDeviceName);
    }

    partial void OnRememberLastTabChanged(bool value)
    {
        _settingsService.RememberLastTab = value;
    }

    partial void OnForwardEnabledChanged(bool value)
    {
        _settingsService.ForwardEnabled = value;
    }

    partial void OnForwardFilePathChanged(string? value)
    {
        _settingsService.ForwardFilePath = value;
    }

    partial void OnForwardHttpUrlChanged(string? value)
    {
        _settingsService.ForwardHttpUrl = value;
    }
}
