/*
 * The user's theme choice, stored by its name; System follows the Windows apps flag.
 */
namespace ClaudeUsage.Infrastructure.Theme;

public enum AppTheme
{
    System,
    Light,
    Dark,
}
