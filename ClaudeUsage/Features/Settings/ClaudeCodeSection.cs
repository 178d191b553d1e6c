/*
 * Drives the section that registers hooks and the tool server with each found target. Loading runs
 * once: it lists the targets, adds one row per target and then reads each row's registration
 * state. The register and unregister commands run the registrar over all rows in the same way.
 * Every run goes through RunBusyAsync, whose IsBusy flag disables both commands. Each row switches
 * from the checking text to its own result as soon as its task ends.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ClaudeUsage.Infrastructure.ClaudeCode;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ClaudeUsage.Features.Settings;

public sealed partial class ClaudeCodeSectionViewModel : ObservableObject
{
    public const string UnavailableText = "Nur in der installierten App verfügbar.";
    public const string SearchingText = "Suche Claude Code…";
    public const string NoTargetsText = "Claude Code wurde weder unter Windows noch in einer WSL-Distribution gefunden.";

    private readonly ClaudeCodeTargets _targets;
    private readonly ClaudeCodeRegistrar _registrar;
    private readonly McpServerFile _server;
    private bool _loaded;

    public ClaudeCodeSectionViewModel(ClaudeCodeTargets targets, ClaudeCodeRegistrar registrar, McpServerFile server)
    {
        _targets = targets;
        _registrar = registrar;
        _server = server;
        // Fixed at construction: without the server file the commands stay disabled, and the
        // status shows the unavailable text from the start.
        IsAvailable = server.Exists;
        Status = IsAvailable ? null : UnavailableText;
    }

    public ObservableCollection<ClaudeCodeTargetRow> Targets { get; } = new();

    public bool IsAvailable { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RegisterCommand), nameof(UnregisterCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _status;

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (_loaded)
            return;
        // Set before the first await, so a second call made while loading is still running also
        // returns at once.
        _loaded = true;

        await RunBusyAsync(async () =>
        {
            Status = SearchingText;

            foreach (var target in await _targets.ListAsync())
                Targets.Add(new ClaudeCodeTargetRow(target));

            // Unavailability wins over the empty case, and null clears the line once targets are
            // found.
            Status = !IsAvailable ? UnavailableText : Targets.Count == 0 ? NoTargetsText : null;

            await ForEachTargetAsync(row => _registrar.ReadStateAsync(row.Target));
        });
    }

    [RelayCommand(CanExecute = nameof(CanChange))]
    private Task RegisterAsync()
        => RunBusyAsync(() => ForEachTargetAsync(row => _registrar.RegisterAsync(row.Target, _server.Path)));

    [RelayCommand(CanExecute = nameof(CanChange))]
    private Task UnregisterAsync()
        => RunBusyAsync(() => ForEachTargetAsync(row => _registrar.UnregisterAsync(row.Target)));

    /// <summary>
    /// A change in the target count raises no notification; the buttons re-evaluate when
    /// RunBusyAsync resets IsBusy after loading.
    /// </summary>
    private bool CanChange() => IsAvailable && !IsBusy && Targets.Count > 0;

    /// <summary>
    /// Shows a per-target state line that reflects each outcome as soon as it
    /// becomes available, instead of blanking everything until the slowest one finishes.
    /// </summary>
    private async Task ForEachTargetAsync(Func<ClaudeCodeTargetRow, Task<ClaudeCodeState>> action)
    {
        foreach (var row in Targets)
            row.ShowChecking();

        // ToList snapshots the rows, and every action starts before any is awaited; WhenAll
        // completes only after each row has been shown or its task has failed.
        await Task.WhenAll(Targets.ToList().Select(async row => row.Show(await action(row))));
    }

    private async Task RunBusyAsync(Func<Task> work)
    {
        IsBusy = true;
        try
        {
            await work();
        }
        finally
        {
            IsBusy = false;
        }
    }
}

public sealed partial class ClaudeCodeTargetRow : ObservableObject
{
    public const string RegisteredText = "eingetragen";
    public const string NotRegisteredText = "nicht eingetragen";
    public const string CheckingText = "wird geprüft…";

    public ClaudeCodeTargetRow(ClaudeCodeTarget target)
    {
        Target = target;
        // Assigned to the field directly, so the row starts in the checking state without raising
        // a change.
        _stateText = CheckingText;
    }

    public ClaudeCodeTarget Target { get; }

    public string Name => Target.Name;

    [ObservableProperty]
    private string _stateText;

    [ObservableProperty]
    private bool _hasError;

    /// <summary>Resets the row to the checking placeholder before it is (re)queried.</summary>
    public void ShowChecking()
    {
        HasError = false;
        StateText = CheckingText;
    }

    public void Show(ClaudeCodeState state)
    {
        HasError = state.Error != null;
        // An error message takes precedence over the registration flag.
        StateText = state.Error ?? (state.IsRegistered ? RegisteredText : NotRegisteredText);
    }
}
