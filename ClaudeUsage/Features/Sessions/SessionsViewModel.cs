/*
 * Holds one placeholder message, the only bindable state of the sessions page.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ClaudeUsage.Features.Sessions;

public sealed partial class SessionsViewModel : ObservableObject
{
    [ObservableProperty]
    private string _message = "Session history coming soon.";
}
