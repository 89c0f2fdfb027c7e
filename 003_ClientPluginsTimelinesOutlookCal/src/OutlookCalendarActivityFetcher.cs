using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.CyveTorGrammar;
using Oblatix.CyveTor.Shared.Time;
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

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var outlookTimeline = (OutlookCalendarTimeline)timeline;
            DayStartShift dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
            for (var date = endDate; date >= startDate; date--)
            {
                var activities = OutlookCalendarImporter.GetEvents(
                    outlookTimeline.OutlookCalendars,
                    outlookTimeline.UseCategories,
                    () => _timelineEntityFactory.Create<Group>(outlookTimeline),
                    () => _timelineEntityFactory.Create<Activity>(outlookTimeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(date, (TimeSpan)dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(date, (TimeSpan)dayStartShift),
                    (TimeSpan)dayStartShift);

                var todayActivities = activities.OrderByDescending(a => a.EndTime);
                foreach (var activity in todayActivities)
                    yield return activity;
            }
        }
    }
}
