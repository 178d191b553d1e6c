/*
 * Shows the polling service's latest usage summary on the dashboard. Each summary is copied into
 * bindable properties when the poller raises LatestChanged, and also at construction if a summary
 * already exists. LoadAsync asks the poller for an immediate refresh and sets IsLoading while it
 * runs. The flags below IsAuthenticated are computed from the stored values and are re-notified
 * when their inputs change.
 */
using System.Windows;
using ClaudeUsage.Infrastructure.Claude;
using ClaudeUsage.Usage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ClaudeUsage.Features.Dashboard;

public sealed partial class DashboardViewModel : ObservableObject
{
    private readonly UsagePollingService _poller;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotAuthenticated))]
    [NotifyPropertyChangedFor(nameof(IsShowingData))]
    [NotifyPropertyChangedFor(nameof(HasAnyData))]
    [NotifyPropertyChangedFor(nameof(HasNoData))]
    private bool _isAuthenticated;

    [ObservableProperty]
    private UsageBucket? _fiveHour;

    [ObservableProperty]
    private UsageBucket? _sevenDay;

    [ObservableProperty]
    private UsageBucket? _sevenDayOpus;

    [ObservableProperty]
    private ExtraUsageInfo? _extraUsage;

    /// <summary>Inverse of <see cref="IsAuthenticated"/>.</summary>
    public bool IsNotAuthenticated => !IsAuthenticated;
    public bool IsShowingData => IsAuthenticated;
    /// <summary>
    /// Can be true while signed out, because a leftover bucket counts. For example, with
    /// IsAuthenticated false and SevenDay set, HasAnyData is true and HasNoData is false.
    /// </summary>
    public bool HasAnyData => IsAuthenticated
        || SevenDay is not null
        || SevenDayOpus is not null;
    public bool HasNoData => !HasAnyData;

    [ObservableProperty]
    private bool _hasFiveHourLimit = true;

    [ObservableProperty]
    private IReadOnlyList<ScopedLimitCardViewModel> _scopedLimitCards = [];

    public DashboardViewModel(UsagePollingService poller)
    {
        _poller = poller;
        // This is an ordinary event, so the poller holds a reference to this view model for as
        // long as the poller lives.
        _poller.LatestChanged += OnLatestChanged;

        // Picks up a summary that was fetched before this view model was created.
        if (_poller.Latest is not null)
        {
            OnLatestChanged(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            await _poller.RefreshNowAsync();
        }
        finally
        {
            // Clears the loading flag even if the refresh throws.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void StartSession()
    {
        ClaudeSessionLauncher.Start();
    }

    private void OnLatestChanged(object? sender, EventArgs e)
    {
        var summary = _poller.Latest;
        // A null summary keeps the values already shown.
        if (summary is null)
        {
            return;
        }

        // The poller may fire on a background worker; all bindings must land on the UI dispatcher.
        Application.Current.Dispatcher.Invoke(() =>
        {
            IsAuthenticated = summary.IsAuthenticated;
            // These fields are set directly and announced by hand. Because the generated setters
            // do not notify HasAnyData, it and HasNoData are raised explicitly at the end.
            _fiveHour = summary.FiveHour; OnPropertyChanged(nameof(FiveHour));
            _sevenDay = summary.SevenDay; OnPropertyChanged(nameof(SevenDay));
            _sevenDayOpus = summary.SevenDayOpus; OnPropertyChanged(nameof(SevenDayOpus));
            _scopedLimitCards = ScopedLimitCardViewModel.BuildAll(summary);
            OnPropertyChanged(nameof(ScopedLimitCards));
            HasFiveHourLimit = summary.HasFiveHourLimit;
            ExtraUsage = summary.ExtraUsage;
            OnPropertyChanged(nameof(HasAnyData));
            OnPropertyChanged(nameof(HasNoData));
        });
    }
}
