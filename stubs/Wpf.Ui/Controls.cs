/*
 * Stand-in for the Wpf.Ui controls that the desktop app names, which no registry here serves. The
 * controls are the plain WPF ones under the toolkit's XAML namespace.
 */
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

/// <summary>A plain WPF text block.</summary>
public class TextBlock : System.Windows.Controls.TextBlock
{
}

/// <summary>An on/off switch: a plain WPF check box.</summary>
public class ToggleSwitch : System.Windows.Controls.CheckBox
{
}

/// <summary>The backdrop a window asks for.</summary>
public enum WindowBackdropType
{
    Mica,
}
