/*
 * Wraps the native IsWindow and GetClassName calls behind the probe interface.
 */
using ClaudeUsage.Infrastructure.Taskbar.Native;
using System.Text;

namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>
/// Answers the probe questions with `IsWindow` and `GetClassName`.
/// </summary>
internal sealed class Win32WindowProbe : IWindowProbe
{
	private const int MaxClassNameLength = 256;

	/// <summary>
	/// A zero handle returns false without a native call.
	/// </summary>
	public bool IsWindow(IntPtr hwnd) => hwnd != IntPtr.Zero && TaskbarNative.IsWindow(hwnd);

	public string ClassName(IntPtr hwnd)
	{
		var builder = new StringBuilder(MaxClassNameLength + 1);
		var length = TaskbarNative.GetClassName(hwnd, builder, builder.Capacity);
		// A length of zero gives an empty string.
		return length > 0 ? builder.ToString(0, length) : string.Empty;
	}
}
