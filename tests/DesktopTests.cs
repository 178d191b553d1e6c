/*
 * Tests the desktop rules that need no WPF. Services run over a fresh temporary folder, display
 * and command rules are pure calls, and the taskbar widget is driven through WidgetWorld, whose
 * fakes and manual timers stand in for Windows. Nothing ticks on its own: each test calls Fire to
 * run a layout or retry tick at the moment it checks. Placement numbers come from Snapshot, where
 * 144 dpi is a scale of 1.5, so a DIP offset or width is multiplied by 1.5 to get taskbar pixels.
 */
using System.Text.Json;
using ClaudeUsage.Data;
using ClaudeUsage.Infrastructure.Claude;
using ClaudeUsage.Infrastructure.ClaudeCode;
using ClaudeUsage.Infrastructure.Forwarding;
using ClaudeUsage.Infrastructure.Settings;
using ClaudeUsage.Infrastructure.Taskbar;
using ClaudeUsage.Usage;
using Microsoft.Extensions.Logging.Abstractions;

namespace ClaudeUsage.Tests;

/// <summary>
/// The desktop app's rules that need no WPF, on its own sources: settings and the usage cache on
/// disk, the view that the tray, widget and popup share, the Claude Code commands, and placing and
/// keeping the taskbar widget.
/// </summary>
public sealed class DesktopTests
{
    /// <summary>
    /// Each call makes a new uniquely named temporary folder, so no two tests share settings, cache
    /// or forward files; the folders are not deleted here.
    /// </summary>
    private static string Folder() => Directory.CreateTempSubdirectory("claude-usage-").FullName;

    /// <summary>
    /// A bucket with the given utilization, null as its second value and a seven-day TimeSpan; only
    /// the utilization matters to the assertions.
    /// </summary>
    private static UsageBucket Bucket(double utilization) => new(utilization, null, TimeSpan.FromDays(7));

    /// <summary>A 48 px high taskbar at 150 %, the Start button ending at 100 and the notification area at `notifyLeft`.</summary>
    private static TaskbarSnapshot Snapshot(int width, int notifyLeft) => new(
        100, null, new PixelRect(0, 1040, width, 1088), new PixelRect(0, 1040, width, 1088),
        new PixelRect(notifyLeft, 1040, width, 1088), new PixelRect(0, 1040, 100, 1088), 144, IsComposited: true);

    /// <summary>
    /// A second service over the same paths acts as the next start; no save call sits between the
    /// setters and it, so each setter has to write the file itself.
    /// </summary>
    [Fact]
    public void Settings_are_written_at_once_and_read_back_at_the_next_start()
    {
        var paths = DataPaths.Release(Folder());
        var settings = new UserSettingsService(paths, NullLogger<UserSettingsService>.Instance);
        settings.ShowTaskbarWidget = false;
        settings.Theme = "Dark";
        settings.StoreWidgetPlacement(1920, 12, 150);
        settings.MainWindowBounds = new WindowBounds(10, 20, 800, 600, Maximised: true);
        settings.RememberLastTab = true;
        settings.LastTab = "SessionsPage";
        settings.ForwardEnabled = true;
        settings.ForwardFilePath = "usage.json";
        settings.ForwardHttpUrl = "http://localhost/usage";

        var next = new UserSettingsService(paths, NullLogger<UserSettingsService>.Instance);

        Assert.False(next.ShowTaskbarWidget);
        Assert.Equal("Dark", next.Theme);
        // StoreWidgetPlacement(1920, 12, 150) keeps the offset 12 under the taskbar width 1920 and
        // 150 as the single widget width.
        Assert.Equal(12, next.WidgetOffsets[1920]);
        Assert.Equal(150, next.WidgetWidth);
        Assert.Equal(new WindowBounds(10, 20, 800, 600, true), next.MainWindowBounds);
        Assert.True(next.RememberLastTab);
        Assert.Equal("SessionsPage", next.LastTab);
        Assert.True(next.ForwardEnabled);
        Assert.Equal("usage.json", next.ForwardFilePath);
        Assert.Equal("http://localhost/usage", next.ForwardHttpUrl);

        // Settings that are not JSON do not throw; the service falls back to its defaults, in
        // which the taskbar widget is shown.
        File.WriteAllText(paths.SettingsPath, "{ not json");
        Assert.True(new UserSettingsService(paths, NullLogger<UserSettingsService>.Instance).ShowTaskbarWidget);
    }

    [Fact]
    public void Cached_usage_comes_back_signed_in_and_a_read_only_cache_is_never_written()
    {
        var root = Folder();
        var summary = new UsageSummary(Bucket(12), Bucket(40), null, null, IsAuthenticated: true, DateTimeOffset.UtcNow)
        {
            ScopedLimits = [new ScopedLimit("Opus", Bucket(70), 50)],
        };
        var cache = new UsageCacheService(DataPaths.Release(root), NullLogger<UsageCacheService>.Instance);
        // The summary is saved and then read back through the same service, so the scoped limit
        // and the signed-in flag have to survive the round trip.
        cache.TrySave(summary);

        var loaded = cache.TryLoad();

        Assert.NotNull(loaded);
        Assert.True(loaded.IsAuthenticated);
        Assert.Equal(40, loaded.SevenDay?.Utilization);
        Assert.Equal("Opus", Assert.Single(loaded.ScopedLimits).DisplayName);

        // Over Debug paths the cache is read only: TrySave returns without creating the cache
        // file.
        var debug = DataPaths.Debug(Folder());
        new UsageCacheService(debug, NullLogger<UsageCacheService>.Instance).TrySave(summary);
        Assert.False(File.Exists(debug.CachePath));
    }

    [Fact]
    public async Task A_reading_with_data_is_forwarded_as_JSON_and_a_failed_write_stays_in_the_status()
    {
        var root = Folder();
        var settings = new UserSettingsService(DataPaths.Release(root), NullLogger<UserSettingsService>.Instance);
        var forwarder = new UsageForwarder(settings, new HttpClient(), NullLogger<UsageForwarder>.Instance);
        var reading = new UsageSummary(Bucket(12), Bucket(40), null, null, IsAuthenticated: true);
        settings.ForwardEnabled = true;
        // The folder "missing" is never created, so this write fails; the failure leaves the
        // forwarder inactive and goes into Status instead of throwing.
        settings.ForwardFilePath = Path.Combine(root, "missing", "usage.json");

        await forwarder.ForwardAsync(reading);

        Assert.False(forwarder.Active);
        Assert.StartsWith("Fehler: ", forwarder.Status);

        settings.ForwardFilePath = Path.Combine(root, "usage.json");
        // A signed-out reading is not forwarded: even with a writable path no file appears.
        await forwarder.ForwardAsync(reading with { IsAuthenticated = false });
        Assert.False(File.Exists(settings.ForwardFilePath));

        // The same signed-in reading at a writable path is written as JSON that deserializes back
        // into a UsageSummary carrying the weekly 40.
        await forwarder.ForwardAsync(reading);

        Assert.True(forwarder.Active);
        Assert.StartsWith("Zuletzt weitergeleitet", forwarder.Status);
        Assert.Equal(40, JsonSerializer.Deserialize<UsageSummary>(File.ReadAllText(settings.ForwardFilePath))?.SevenDay?.Utilization);
    }

    [Fact]
    public void The_shared_view_picks_its_mode_and_rows_from_the_summary()
    {
        // A null summary means nothing has arrived yet; a signed-out summary without buckets means
        // there is no session.
        Assert.Equal(UsageDisplayMode.WaitingForData, UsageDisplay.Build(null).Mode);
        Assert.Equal(UsageDisplayMode.NoSession,
            UsageDisplay.Build(new UsageSummary(null, null, null, null, IsAuthenticated: false)).Mode);

        // With no five-hour limit the weekly bucket leads. Only the scoped limit with a non-null
        // last value (50) reaches the widget, under a two-letter label, while the detail rows list
        // both scoped limits by full name. The tray shows the weekly 40.
        var noFiveHour = new UsageSummary(null, Bucket(40), null, null, true, HasFiveHourLimit: false)
        {
            ScopedLimits = [new ScopedLimit("Opus", Bucket(70), 50), new ScopedLimit("Sonnet", Bucket(5), null)],
        };
        var view = UsageDisplay.Build(noFiveHour);
        Assert.Equal(["7d", "Op"], view.WidgetRows.Select(r => r.Label));
        Assert.Equal(["7d", "Opus", "Sonnet"], view.DetailRows.Select(r => r.Label));
        Assert.Equal(40, view.TrayUtilization);

        // Signed out but still holding the weekly bucket: data, without the five-hour figure.
        var signedOut = UsageDisplay.Build(new UsageSummary(Bucket(90), Bucket(40), null, null, IsAuthenticated: false));
        Assert.Equal(UsageDisplayMode.Data, signedOut.Mode);
        // The first widget row stays in place but without a bucket, and the tray has no figure,
        // because the five-hour bucket is not shown while signed out.
        Assert.Null(signedOut.WidgetRows[0].Bucket);
        Assert.Null(signedOut.TrayUtilization);
        Assert.Equal(["7d"], signedOut.DetailRows.Select(r => r.Label));
    }

    [Fact]
    public void Registering_in_WSL_hands_the_session_folder_and_distro_to_the_Windows_server()
    {
        // The server path holds a space and an apostrophe, to test the quoting that bash -lc sees.
        var call = ClaudeCodeCommands.Add(ClaudeCodeTarget.Wsl("Ubuntu"), @"C:\Program Files\it's\ClaudeUsage.Mcp.exe");

        Assert.Equal("wsl.exe", call.FileName);
        // The Windows path becomes /mnt/c/..., sits in single quotes with the apostrophe written
        // as '\'', and is started through env with WSLENV, whose /w flag passes CLAUDE_PROJECT_DIR
        // and WSL_DISTRO_NAME from WSL to the Windows process.
        Assert.Equal(
            ["-d", "Ubuntu", "-e", "bash", "-lc",
             "claude mcp add --scope user claude-usage -- env WSLENV=CLAUDE_PROJECT_DIR/w:WSL_DISTRO_NAME/w '/mnt/c/Program Files/it'\\''s/ClaudeUsage.Mcp.exe'"],
            call.Arguments);
        // A Windows target runs the found claude.exe directly, so the arguments carry the server
        // path as it stands, with no wsl wrapper and no quoting.
        Assert.Equal(["mcp", "add", "--scope", "user", "claude-usage", "--", @"C:\srv.exe"],
            ClaudeCodeCommands.Add(ClaudeCodeTarget.Windows(@"C:\claude.exe"), @"C:\srv.exe").Arguments);
        // A drive root maps to /mnt/d without a trailing slash; a drive-relative path and a UNC
        // share have no /mnt form and throw.
        Assert.Equal("/mnt/d", ClaudeCodeCommands.ToWslPath(@"D:\"));
        Assert.Throws<ArgumentException>(() => ClaudeCodeCommands.ToWslPath("C:foo"));
        Assert.Throws<ArgumentException>(() => ClaudeCodeCommands.ToWslPath(@"\\server\share"));
    }

    [Fact]
    public void The_widget_sits_left_of_the_notification_area_and_moves_and_resizes_within_the_taskbar()
    {
        var snapshot = Snapshot(1920, 1000);

        // The widget is 200 DIP = 300 px wide and 4 DIP = 6 px from the notification area at 1000,
        // so its right edge is 994 and its left 694. It spans the 48 px taskbar height from its
        // top.
        Assert.Equal(new PixelRect(694, 0, 994, 48), WidgetPlacement.Compute(snapshot, 4, 200));
        // A cursor past the notification area docks the widget against it.
        Assert.Equal(0, WidgetPlacement.Move(snapshot, 200, 1100));
        // The right edge cannot pass the notification area, so it stops at 1000 and the offset
        // becomes 0. The left edge stays at 694, giving (1000 - 694) / 1.5 = 204 DIP.
        Assert.Equal((0d, 204d), WidgetPlacement.Resize(snapshot, 4, 200, ResizeEdge.Right, 1050));
        // Dragging the left edge keeps the offset and the right edge at 994, so the width is (994
        // - 800) / 1.5 DIP.
        Assert.Equal((4d, 194 / 1.5), WidgetPlacement.Resize(snapshot, 4, 200, ResizeEdge.Left, 800));
        // The width never goes below the minimum while there is room.
        Assert.Equal((4d, 120d), WidgetPlacement.Resize(snapshot, 4, 200, ResizeEdge.Left, 990));
        // EdgeAt picks the nearer edge of the rectangle: 700 lies close to 694 and 990 close to
        // 994.
        Assert.Equal(ResizeEdge.Left, WidgetPlacement.EdgeAt(new PixelRect(694, 0, 994, 48), 700));
        Assert.Equal(ResizeEdge.Right, WidgetPlacement.EdgeAt(new PixelRect(694, 0, 994, 48), 990));
    }

    [Fact]
    public void The_widget_retries_until_it_attaches_and_attaches_again_when_its_taskbar_is_gone()
    {
        var world = new WidgetWorld(Snapshot(1920, 1620));
        var controller = world.Controller();

        // The attacher fails at first, so Enable leaves no attachment and starts the retry timer.
        controller.Enable();
        Assert.Null(controller.Current);
        Assert.True(world.Retry.IsEnabled);

        // Once the attacher succeeds, a retry tick attaches, stops retrying and starts the layout
        // timer.
        world.Attacher.Succeeds = true;
        world.Retry.Fire();
        Assert.NotNull(controller.Current);
        Assert.False(world.Retry.IsEnabled);
        Assert.True(world.Layout.IsEnabled);

        // Handle 100 is FakeHost.Parent, the taskbar the widget sits in. Once it is no longer a
        // window, a layout tick detaches and attaches again, for 3 attach calls (failed, retried,
        // renewed) and 1 detach.
        world.Probe.Alive.Remove(100);
        world.Layout.Fire();
        Assert.Equal((3, 1), (world.Attacher.Attaches, world.Attacher.Detaches));

        // Disable detaches once more and stops the layout timer.
        controller.Disable();
        Assert.Null(controller.Current);
        Assert.False(world.Layout.IsEnabled);
        Assert.Equal(2, world.Attacher.Detaches);
    }

    [Fact]
    public void The_widget_is_placed_again_only_when_the_taskbar_changed_with_the_offset_kept_for_its_width()
    {
        var world = new WidgetWorld(Snapshot(1920, 1620)) { Attacher = { Succeeds = true } };
        var controller = world.Controller();
        controller.Enable();

        // Same snapshot and NeedsPlacement false: the tick leaves the widget where it is.
        world.Layout.Fire();
        Assert.Empty(world.Host.Placed);

        world.Host.NeedsPlacement = true;
        world.Layout.Fire();
        // Notification area at 1620, offset 4 DIP = 6 px: right edge 1614, and 300 px wide, left
        // edge 1314.
        Assert.Equal(new PixelRect(1314, 0, 1614, 48), Assert.Single(world.Host.Placed));

        world.Host.NeedsPlacement = false;
        // The taskbar widens to 2560, which alone triggers a new placement. The offset kept for
        // that width is 20 DIP = 30 px, so the right edge is 2260 - 30 = 2230 and the left is
        // 1930.
        world.Locator.Snapshot = Snapshot(2560, 2260);
        world.Layout.Fire();
        Assert.Equal(new PixelRect(1930, 0, 2230, 48), world.Host.Placed[^1]);
    }

    /// <summary>The attach controller's seams, each doing what Windows would.</summary>
    private sealed class WidgetWorld(TaskbarSnapshot snapshot)
    {
        public ManualTimer Layout { get; } = new();
        public ManualTimer Retry { get; } = new();
        public FakeHost Host { get; } = new();
        public FakeLocator Locator { get; } = new() { Snapshot = snapshot };
        public FakeProbe Probe { get; } = new();
        public FakeAttacher Attacher { get; } = new();

        /// <summary>
        /// The attacher shares the host that the tests inspect, so Placed records what the
        /// controller placed. The third timer is never fired.
        /// </summary>
        public WidgetAttachController Controller()
        {
            Attacher.Host = Host;
            return new WidgetAttachController(Attacher, Locator, () => null, Probe, Layout, Retry, new ManualTimer(),
                NullLogger.Instance);
        }
    }

    /// <summary>
    /// Start and Stop only flip IsEnabled. Fire raises Tick even while stopped, so the test, not
    /// the clock, decides when a tick runs.
    /// </summary>
    private sealed class ManualTimer : ITickTimer
    {
        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }
        public event EventHandler? Tick;
        public void Start() => IsEnabled = true;
        public void Stop() => IsEnabled = false;
        public void Fire() => Tick?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Parent is fixed at 100, a handle FakeProbe reports alive until a test removes it; Place only
    /// records each rectangle.
    /// </summary>
    private sealed class FakeHost : ITaskbarHost
    {
        public List<PixelRect> Placed { get; } = [];
        public nint Parent => 100;
        public bool NeedsPlacement { get; set; }
        public bool Attach(nint taskbar) => true;
        public void Place(PixelRect rect) => Placed.Add(rect);
        public void Detach() { }
    }

    /// <summary>
    /// Locate ignores the monitor name and returns whatever snapshot the test set last; no taskbar
    /// is ever listed.
    /// </summary>
    private sealed class FakeLocator : ITaskbarLocator
    {
        public TaskbarSnapshot? Snapshot { get; set; }
        public TaskbarSnapshot? Locate(string? monitorDeviceName = null) => Snapshot;
        public IReadOnlyList<TaskbarCandidate> FindTaskbars() => [];
    }

    /// <summary>
    /// Handles 7 (the widget) and 100 (the taskbar) start alive, and every handle reports the
    /// taskbar class.
    /// </summary>
    private sealed class FakeProbe : IWindowProbe
    {
        public HashSet<nint> Alive { get; } = [7, 100];
        public bool IsWindow(IntPtr hwnd) => Alive.Contains(hwnd);
        public string ClassName(IntPtr hwnd) => "Shell_TrayWnd";
    }

    /// <summary>Attaches with the offsets 4 DIP for a 1920 px taskbar and 20 DIP for a 2560 px one, 200 DIP wide.</summary>
    private sealed class FakeAttacher : IWidgetAttacher
    {
        public bool Succeeds { get; set; }
        public FakeHost Host { get; set; } = new();
        public int Attaches { get; private set; }
        public int Detaches { get; private set; }

        /// <summary>
        /// Every call is counted, failed ones too, and an attachment comes back only when Succeeds
        /// is set and a snapshot was found.
        /// </summary>
        public WidgetAttachment? Attach(TaskbarSnapshot? snapshot, TaskbarSnapshot? primary)
        {
            Attaches++;
            return Succeeds && snapshot is not null
                ? new WidgetAttachment(7, Host, new WidgetChildLayout(Host, snapshot, width => width == 2560 ? 20 : 4, 200))
                : null;
        }

        /// <summary>
        /// Counts detaches, whether or not anything was attached.
        /// </summary>
        public void Detach() => Detaches++;
    }
}
