/*
 * Backs the update section of the settings page. It copies the two auto-update flags into the user
 * settings service and runs one command whose action depends on whether an update is already
 * pending. With no pending version, the command checks and downloads, records the check time and,
 * if auto-install is on, restarts after a short pause. With a pending version, it restarts to
 * apply that update. The pending version is read from the update service at construction and again
 * on each PendingUpdateChanged, which is subscribed weakly so the service does not keep this view
 * model alive.
 */
using System.Reflection;
using System.Windows;
using ClaudeUsage.Infrastructure.Settings;
using ClaudeUsage.Infrastructure.Update;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ClaudeUsage.Features.Settings;

public sealed partial class UpdateSectionViewModel : ObservableObject
{
    public const string CheckLabel = "Jetzt prüfen";
    public const string InstallLabel = "Jetzt installieren";

    private readonly IUpdateService _updateService;
    private readonly UserSettingsService _settingsService;

    [ObservableProperty]
    private bool _autoCheckUpdates;

    [ObservableProperty]
    private bool _autoInstallUpdates;

    /// <summary>
    /// Disables ActionCommand while a check runs, so repeated clicks cannot start overlapping
    /// checks.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActionCommand))]
    private bool _isCheckingUpdate;

    [ObservableProperty]
    private string? _updateStatus;

    /// <summary>
    /// Switches ActionLabel between the check and install texts, because a pending version turns
    /// the command into a restart.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionLabel))]
    private string? _pendingVersion;

    public string LastCheckedDisplay => _settingsService.LastCheckedAt is { } checkedAt
        ? $"Letzte Prüfung: {checkedAt.ToLocalTime():dd.MM.yyyy HH:mm}"
        : "Noch nie geprüft";

    public string ActionLabel => PendingVersion is not null ? InstallLabel : CheckLabel;

    public string AppVersion { get; } =
        "Version " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unbekannt");

    public UpdateSectionViewModel(IUpdateService updateService, UserSettingsService settingsService)
    {
        _updateService = updateService;
        _settingsService = settingsService;
        // Assigning the backing fields directly skips the OnChanged hooks, so building the view
        // model does not write the same values back to settings.
        _autoCheckUpdates = settingsService.AutoCheckUpdates;
        _autoInstallUpdates = settingsService.AutoInstallUpdates;
        ShowPendingUpdate();
        WeakEventManager<IUpdateService, EventArgs>.AddHandler(updateService, "PendingUpdateChanged", OnPendingUpdateChanged);
    }

    private void OnPendingUpdateChanged(object? sender, EventArgs e)
    {
        ShowPendingUpdate();
    }

    private void ShowPendingUpdate()
    {
        PendingVersion = _updateService.PendingUpdateVersion;
        // A null version leaves the current status text as it is, so a text such as "Aktuell"
        // stays visible.
        if (PendingVersion is not null)
        {
            UpdateStatus = $"Update {PendingVersion} bereit.";
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunAction))]
    private async Task ActionAsync()
    {
        if (PendingVersion is not null)
        {
            _updateService.RestartToApplyUpdate();
            return;
        }

        IsCheckingUpdate = true;
        UpdateStatus = "Prüfe auf Updates…";
        try
        {
            var version = await _updateService.CheckAndDownloadAsync();
            // Runs only after a check succeeds, so a check that throws leaves LastCheckedAt
            // unchanged. LastCheckedDisplay is computed, so it needs the explicit notification.
            _settingsService.LastCheckedAt = DateTimeOffset.Now;
            OnPropertyChanged(nameof(LastCheckedDisplay));

            if (version is null)
            {
                UpdateStatus = "Aktuell";
                return;
            }

            ShowPendingUpdate();
            if (AutoInstallUpdates)
            {
                UpdateStatus = $"Update {version} bereit, starte neu…";
                // Keeps the restart message on screen for 1.5 seconds before the app restarts.
                await Task.Delay(1500);
                _updateService.RestartToApplyUpdate();
            }
        }
        catch (Exception ex)
        {
            // A failed check or restart is shown in place of the checking text, not rethrown on
            // the UI thread.
            UpdateStatus = $"Prüfung fehlgeschlagen: {ex.Message}";
        }
        finally
        {
            // Re-enables the command even when the check throws.
            IsCheckingUpdate = false;
        }
    }

    private bool CanRunAction() => !IsCheckingUpdate;

    partial void OnAutoCheckUpdatesChanged(bool value)
    {
        _settingsService.AutoCheckUpdates = value;
    }

    partial void OnAutoInstallUpdatesChanged(bool value)
    {
        _settingsService.AutoInstallUpdates = value;
    }
}
