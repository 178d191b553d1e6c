/*
 * Maps a usage summary, or the lack of one, to the one view that the tray, widget and details
 * window share. Build first picks a mode: an empty view while waiting for data or when there is no
 * session, and otherwise data. For data it chooses rows by whether a five-hour limit is reported.
 * Empty supplies the views that carry no rows and no tray number.
 */
using ClaudeUsage.Usage;

namespace ClaudeUsage.Infrastructure.Claude;

/// <summary>
/// Turns a <see cref="UsageSummary"/> into the presentation model the tray, widget and details window all share.
///
/// Pure and side-effect free; whether a 5-hour limit exists is decided by the live bucket <em>keys</em>
/// (<see cref="UsageSummary.HasFiveHourLimit"/>), never by the subscription tier. Every label and number
/// lives here so the three surfaces cannot drift apart.
/// </summary>
public static class UsageDisplay
{
    private const string FiveHourLabel = "5h";
    private const string SevenDayLabel = "7d";

    public static UsageView Build(UsageSummary? summary)
    {
        // A null summary means nothing has been fetched or cached yet, so the view waits rather
        // than claiming the user is signed out.
        if (summary is null)
        {
            return Empty(UsageDisplayMode.WaitingForData);
        }

        // A summary that is signed out but still holds a weekly bucket, as the re-auth state keeps
        // it, falls through and still shows data.
        if (!summary.IsAuthenticated && summary.SevenDay is null)
        {
            return Empty(UsageDisplayMode.NoSession);
        }

        // The 5-hour limit is gated on key presence (HasFiveHourLimit), not on IsAuthenticated.
        var fiveHour = summary.IsAuthenticated ? summary.FiveHour : null;
        // hasFiveHour can be true while fiveHour is null, when signed out; the widget then shows a
        // 5h row with no bucket.
        var hasFiveHour = summary.HasFiveHourLimit;

        var widget = new List<WidgetRow>(capacity: 2);
        // The widget holds at most two rows: 5h then 7d, or else 7d followed by the first scoped
        // limit if there is one.
        if (hasFiveHour)
        {
            widget.Add(new WidgetRow(FiveHourLabel, fiveHour));
            widget.Add(new WidgetRow(SevenDayLabel, summary.SevenDay));
        }
        else
        {
            widget.Add(new WidgetRow(SevenDayLabel, summary.SevenDay));
            var limit = summary.ScopedLimits.Count > 0 ? summary.ScopedLimits[0] : null;
            if (limit is not null)
            {
                widget.Add(new WidgetRow(limit.ShortLabel, limit.Bucket));
            }
        }

        var details = new List<DetailRow>();
        // Unlike the widget, the details list drops the 5h row when its bucket is null.
        if (hasFiveHour && fiveHour is not null)
        {
            details.Add(new DetailRow(FiveHourLabel, fiveHour, AllowancePercentOfWeekly: null));
        }
        if (summary.SevenDay is not null)
        {
            details.Add(new DetailRow(SevenDayLabel, summary.SevenDay, AllowancePercentOfWeekly: null));
        }
        // Every scoped limit is listed here, including the first one that the widget already
        // shows.
        foreach (var limit in summary.ScopedLimits)
        {
            details.Add(new DetailRow(limit.DisplayName, limit.Bucket, limit.AllowancePercentOfWeekly));
        }

        // The tray follows the same choice as the widget's first row, so a signed-out summary with
        // a five-hour limit yields a null tray number even in Data mode.
        var trayUtilization = hasFiveHour
            ? fiveHour?.Utilization
            : summary.SevenDay?.Utilization;

        return new UsageView(UsageDisplayMode.Data, widget, details, trayUtilization);
    }

    private static UsageView Empty(UsageDisplayMode mode) => new(
        mode,
        Array.Empty<WidgetRow>(),
        Array.Empty<DetailRow>(),
        TrayUtilization: null);
}
