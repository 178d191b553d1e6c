/*
 * Shows a banner while a downloaded update is waiting, and restarts into it on request.
 * CheckForUpdateAsync stores whatever version the update service returns. A null result overwrites
 * any earlier value, so a check that finds nothing hides the banner again.
 */
using ClaudeUsage.Infrastructure.Update;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ClaudeUsage.Shell;

/// <summary>Drives the in-window update banner.</summary>
public sealed partial class UpdateBannerViewModel(IUpdateService updateService) : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsVisible))]
    private string pendingVersion;

    /// <summary>Whether a downloaded update is waiting. A non-null PendingVersion is the sole signal.</summary>
    public bool IsVisible => PendingVersion is not null;

    /// <summary>Checks for an update and pulls it into the view model if one was found and downloaded.</summary>
    public async Task CheckForUpdateAsync() => PendingVersion = await updateService.CheckAndDownloadAsync();

    [RelayCommand]
    private void RestartNow() => updateService.RestartToApplyUpdate();
}
