/*
 * Holds the widget's offset and width in DIP together with the latest taskbar snapshot. It turns
 * them into a pixel rect through WidgetPlacement.Compute and passes that rect to the host's Place.
 * Offsets come from a caller-supplied lookup keyed by taskbar client width, which is called at
 * construction and again when Refresh sees a new width. Apply sets both values directly without
 * using the lookup, and nothing here stores them anywhere.
 */
namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>
/// Keeps the widget's offset and width inside the taskbar and hands the resulting rect to the
/// host. The offset is kept per taskbar width: when the taskbar width changes, the offset stored
/// for the new width is loaded.
/// </summary>
internal sealed class WidgetChildLayout
{
    private readonly ITaskbarHost _host;
    private readonly Func<int, double> _offsetFor;

    public WidgetChildLayout(
        ITaskbarHost host, TaskbarSnapshot snapshot, Func<int, double> offsetFor, double widthDip)
    {
        _host = host;
        _offsetFor = offsetFor;
        Snapshot = snapshot;
        // Snapshot has to be assigned first, because TaskbarWidth reads it to choose which offset
        // to load.
        OffsetDip = offsetFor(TaskbarWidth);
        WidthDip = widthDip;
    }

    public TaskbarSnapshot Snapshot { get; private set; }

    /// <summary>Taskbar width whose offset `OffsetDip` currently is.</summary>
    public int TaskbarWidth => Snapshot.ClientRect.Width;

    public double OffsetDip { get; private set; }

    public double WidthDip { get; private set; }

    /// <summary>Widget width in physical pixels at the current scale.</summary>
    public int WidthPixels =>
        (int)Math.Round(WidthDip * Snapshot.Scale, MidpointRounding.AwayFromZero);

    /// <summary>Where the widget sits in the taskbar's client area right now.</summary>
    public PixelRect Rect => WidgetPlacement.Compute(Snapshot, OffsetDip, WidthDip);

    /// <summary>Sets offset and width and places the widget.</summary>
    public void Apply(double offsetDip, double widthDip)
    {
        OffsetDip = offsetDip;
        WidthDip = widthDip;
        Place();
    }

    /// <summary>
    /// Takes a new taskbar snapshot; when the taskbar width changed, the offset stored for the
    /// new width is loaded. Then places the widget.
    /// </summary>
    public void Refresh(TaskbarSnapshot snapshot)
    {
        // The comparison has to happen before Snapshot is replaced; afterwards TaskbarWidth
        // already reports the new width and the test would always be false. A change of height or
        // scale alone keeps the current offset.
        var widthChanged = snapshot.ClientRect.Width != TaskbarWidth;
        Snapshot = snapshot;
        if (widthChanged) OffsetDip = _offsetFor(TaskbarWidth);
        Place();
    }

    /// <summary>Hands the current rect to the host.</summary>
    public void Place() => _host.Place(Rect);
}
