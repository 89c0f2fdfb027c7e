/*
 * Supplies activities for a Google Calendar timeline by asking the importer for events one day at
 * a time, newest day first. Each day's window is set by the application's day-start shift, and
 * events within a day are yielded latest-ending first. As an iterator, it makes no importer call
 * until enumeration begins, then one call per day as the caller advances.
 */
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
///     An activity fetcher that fetches activities from google calendar.
/// </summary>
public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;
    private readonly GoogleCalendarImporter googleCalendarImporter;

    /// <summary>
    ///     Creates a new instance of a <see cref="GoogleCalendarActivityFetcher" />.
    /// </summary>
    /// <param name="timelineEntityFactory">An application-wide object activity factory.</param>
    /// <param name="globalAppSettings">Global application settings.</param>
    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
        this.globalAppSettings = globalAppSettings;
    }

    /// <inheritdoc />
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, DefaultNodeBehavior defaultNodeBehavior)
    {
        var googleCalendarTimeline = timeline as GoogleCalendarTimeline;
        // The shift is read once per enumeration, so every day in the range uses the same day
        // boundaries.
        DayStartShift dayStartShift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
        // Counts down inclusively: startDate 10 and endDate 12 give days 12, 11, 10; when
        // startDate exceeds endDate nothing is yielded.
        for (var day = endDate; day >= startDate; day--)
        {
            // The factory delegates let the importer create Group and Activity entities tied to
            // this timeline.
            var events = googleCalendarImporter.GetEvents(googleCalendarTimeline!.TimelineKey, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), googleCalendarTimeline.CalendarsToShow, WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift), WindowsDayStartShiftHelper.AsEndDateTime(day, dayStartShift));
            // Sorting each day by descending EndTime, with days visited newest first, keeps the
            // whole sequence in roughly newest-first order.
            foreach (var a in events.OrderByDescending(a => a.EndTime))
                yield return a;
        }
    }
}
