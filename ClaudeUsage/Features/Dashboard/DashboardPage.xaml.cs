/*
 * Hosts the dashboard and starts a single refresh the first time the page loads. Later Loaded
 * events, such as after navigating back, are ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace ClaudeUsage.Features.Dashboard;

public partial class DashboardPage : Page
{
    private bool _initialLoadDone;

    public DashboardPage(DashboardViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = ViewModel;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    public DashboardViewModel ViewModel { get; }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialLoadDone)
        {
            return;
        }

        _initialLoadDone = true;
        // This call is not awaited. LoadAsync clears IsLoading in its own finally block.
        ViewModel.LoadAsync();
    }
}
