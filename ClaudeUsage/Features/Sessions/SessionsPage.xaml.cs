/*
 * Hosts the sessions view and sets the injected view model as data context before the XAML loads.
 */
using System.Windows.Controls;

namespace ClaudeUsage.Features.Sessions;

public partial class SessionsPage : Page
{
    public SessionsPage(SessionsViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = ViewModel;
        InitializeComponent();
    }

    public SessionsViewModel ViewModel { get; }
}
