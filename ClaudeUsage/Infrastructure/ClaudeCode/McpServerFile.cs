/*
 * Holds the path of the MCP server executable, by default in the mcp subfolder beside the app;
 * Exists checks the disk each time it is read.
 */
namespace ClaudeUsage.Infrastructure.ClaudeCode;

/// <summary>
/// Where the MCP server lives. Registration points at THIS path, so a rename or a move
/// orphans the registration — which is why the path is one fact with one owner.
/// </summary>
public sealed class McpServerFile
{
    public McpServerFile(string path)
    {
        this.Path = path;
    }

    public static McpServerFile BesideApp()
    {
        return new(System.IO.Path.Combine(AppContext.BaseDirectory, "mcp", "ClaudeUsage.Mcp.exe"));
    }

    public string Path { get; }

    public bool Exists => File.Exists(this.Path);
}
