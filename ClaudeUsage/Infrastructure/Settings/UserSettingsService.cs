/*
 * Keeps the user's settings as indented JSON at the settings path of DataPaths. The file is read
 * once at construction; a missing or unreadable file gives the defaults. Every change is written
 * back at once, so there is no separate save step; a failed write is logged and the value stays in
 * memory.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClaudeUsage.Data;
using Microsoft.Extensions.Logging;

namespace ClaudeUsage.Infrastructure.Settings;

public sealed class UserSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    private readonly ILogger<UserSettingsService> _logger;
    private readonly object _gate = new();
    private readonly SettingsFile _file;

    public UserSettingsService(DataPaths paths, ILogger<UserSettingsService> logger)
    {
        _path = paths.SettingsPath;
        _logger = logger;
        _file = Load();
    }

    public string Theme { get => _file.Theme; set => Save(() => _file.Theme = value); }

    public bool ShowTaskbarWidget { get => _file.ShowTaskbarWidget; set => Save(() => _file.ShowTaskbarWidget = value); }

    public bool WidgetLocked { get => _file.WidgetLocked; set => Save(() => _file.WidgetLocked = value); }

    public WidgetMarkerColorMode MarkerColorMode { get => _file.MarkerColorMode; set => Save(() => _file.MarkerColorMode = value); }

    public StaleSessionAction StaleSessionAction { get => _file.StaleSessionAction; set => Save(() => _file.StaleSessionAction = value); }

    public bool ShowWidgetTimeBar { get => _file.ShowWidgetTimeBar; set => Save(() => _file.ShowWidgetTimeBar = value); }

    public string WidgetTimeBarColor { get => _file.WidgetTimeBarColor; set => Save(() => _file.WidgetTimeBarColor = value); }

    /// <summary>The monitor device name of the widget's taskbar; null for the primary one.</summary>
    public string? WidgetTaskbar { get => _file.WidgetTaskbar; set => Save(() => _file.WidgetTaskbar = value); }

    public bool AutoCheckUpdates { get => _file.AutoCheckUpdates; set => Save(() => _file.AutoCheckUpdates = value); }

    public bool AutoInstallUpdates { get => _file.AutoInstallUpdates; set => Save(() => _file.AutoInstallUpdates = value); }

    public DateTimeOffset? LastCheckedAt { get => _file.LastCheckedAt; set => Save(() => _file.LastCheckedAt = value); }

    public WindowBounds? MainWindowBounds { get => _file.MainWindowBounds; set => Save(() => _file.MainWindowBounds = value); }

    public bool RememberLastTab { get => _file.RememberLastTab; set => Save(() => _file.RememberLastTab = value); }

    /// <summary>The type name of the page the main window showed last.</summary>
    public string? LastTab { get => _file.LastTab; set => Save(() => _file.LastTab = value); }

    public bool ForwardEnabled { get => _file.ForwardEnabled; set => Save(() => _file.ForwardEnabled = value); }

    public string? ForwardFilePath { get => _file.ForwardFilePath; set => Save(() => _file.ForwardFilePath = value); }

    public string? ForwardHttpUrl { get => _file.ForwardHttpUrl; set => Save(() => _file.ForwardHttpUrl = value); }

    /// <summary>The widget's width in DIP.</summary>
    public double WidgetWidth => _file.WidgetWidth;

    /// <summary>The widget's offset from the notification area in DIP, per taskbar client width in pixels.</summary>
    public IReadOnlyDictionary<int, double> WidgetOffsets => _file.WidgetOffsets;

    /// <summary>The single offset of older versions, until it is filed under a taskbar width.</summary>
    public double? LegacyWidgetOffset => _file.WidgetOffset;

    /// <summary>The screen position in DIP of older versions.</summary>
    public double? WidgetLeft => _file.WidgetLeft;

    /// <summary>The width in pixels of older versions.</summary>
    public int? LegacyWidgetWidth => _file.WidgetWidthPixels;

    public void StoreWidgetPlacement(int taskbarWidth, double offsetDip, double widthDip) => Save(() =>
    {
        _file.WidgetOffsets[taskbarWidth] = offsetDip;
        _file.WidgetWidth = widthDip;
    });

    public void ResetWidgetOffsets() => Save(() => _file.WidgetOffsets.Clear());

    /// <summary>Replaces the legacy position and pixel width with the converted offset and DIP width.</summary>
    public void CompleteWidgetMigration(double offsetDip, double widthDip) => Save(() =>
    {
        _file.WidgetOffset = offsetDip;
        _file.WidgetWidth = widthDip;
        _file.WidgetLeft = null;
        _file.WidgetWidthPixels = null;
    });

    /// <summary>Takes the offset map that holds the legacy offset and drops the legacy offset.</summary>
    public void CompleteWidgetOffsetMigration(IReadOnlyDictionary<int, double> offsets) => Save(() =>
    {
        _file.WidgetOffsets = new Dictionary<int, double>(offsets);
        _file.WidgetOffset = null;
    });

    private SettingsFile Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                return JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(_path), JsonOptions) ?? new SettingsFile();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Settings could not be read, using the defaults");
        }

        return new SettingsFile();
    }

    private void Save(Action change)
    {
        lock (_gate)
        {
            change();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_file, JsonOptions));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Settings could not be saved");
            }
        }
    }

    private sealed class SettingsFile
    {
        public string Theme { get; set; } = "System";
        public bool ShowTaskbarWidget { get; set; } = true;
        public bool WidgetLocked { get; set; }
        public WidgetMarkerColorMode MarkerColorMode { get; set; }
        public StaleSessionAction StaleSessionAction { get; set; }
        public bool ShowWidgetTimeBar { get; set; } = true;
        public string WidgetTimeBarColor { get; set; } = "#99888888";
        public string? WidgetTaskbar { get; set; }
        public bool AutoCheckUpdates { get; set; } = true;
        public bool AutoInstallUpdates { get; set; }
        public DateTimeOffset? LastCheckedAt { get; set; }
        public WindowBounds? MainWindowBounds { get; set; }
        public bool RememberLastTab { get; set; }
        public string? LastTab { get; set; }
        public bool ForwardEnabled { get; set; }
        public string? ForwardFilePath { get; set; }
        public string? ForwardHttpUrl { get; set; }
        public double WidgetWidth { get; set; } = 200;
        public Dictionary<int, double> WidgetOffsets { get; set; } = new();
        public double? WidgetOffset { get; set; }
        public double? WidgetLeft { get; set; }
        public int? WidgetWidthPixels { get; set; }
    }
}
