/*
 * A colour swatch: a hex value plus a selection flag that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ClaudeUsage.Features.Settings;

public sealed partial class ColorPreset : ObservableObject
{
    public string Hex { get; init; } = string.Empty;
    [ObservableProperty] private bool _isSelected;
}
