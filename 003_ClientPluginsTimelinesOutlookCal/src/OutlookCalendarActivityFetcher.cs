/*
 * Produces Outlook calendar activities for a timeline one day at a time, newest day first. Each
 * day's start and end come from the day number and the current day start shift.
 * OutlookCalendarImporter reads events for that window, building groups and activities through the
 * entity factory. Each day's results are yielded newest end time first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Lazy iterator, so nothing below runs, including the cast, until the caller starts
        /// enumerating. Example: startDate 10 and endDate 12 query days 12, 11 and 10 in that
        /// order. If startDate is greater than endDate, nothing is yielded.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var outlookTimeline = (OutlookCalendarTimeline)timeline;
            // Read once per enumeration, so every day in this run uses the same shift.
            DayStartShift dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
            for (var date = endDate; date >= startDate; date--)
            {
                // The importer is called again for each day, so a long range means many reads, and
                // the next one happens only when the consumer asks for more.
                var activities = OutlookCalendarImporter.GetEvents(
                    outlookTimeline.OutlookCalendars,
                    outlookTimeline.UseCategories,
                    () => _timelineEntityFactory.Create<Group>(outlookTimeline),
                    () => _timelineEntityFactory.Create<Activity>(outlookTimeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift),
                    dayStartShift);

                // Sorting only applies within one day. Because the outer loop counts down, the
                // whole sequence runs from latest to earliest.
                var todayActivities = activities.OrderByDescending(a => a.EndTime);
                foreach (var activity in todayActivities)
                    yield return activity;
            }
        }
    }
}
