/*
 * Hosts the settings view model, setting it as DataContext before InitializeComponent so bindings
 * resolve at load.
 */
using System.Windows.Controls;

namespace ClaudeUsage.Features.Settings;

public partial class SettingsPage : Page
{
    public SettingsPage(SettingsViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = ViewModel;
        InitializeComponent();
    }

    public SettingsViewModel ViewModel { get; }
}
