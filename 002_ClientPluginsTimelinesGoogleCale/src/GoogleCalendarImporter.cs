/*
 * Turns a calendar service's events into timeline groups and activities for one date range.
 * GetEvents fetches the calendars synchronously and creates one group per calendar. It keeps timed
 * events that overlap the range, adjusted for the configured day-start shift, and always keeps
 * all-day events. Each kept event becomes an activity linked to its calendar's group, with its
 * times clamped to the range. The create callbacks let the caller decide how the entities are
 * built.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
    using Finkit.ManicTime.Shared.AppSettings;
    using Finkit.ManicTime.Shared.DayStartShifting;
    using Finkit.ManicTime.Shared.Time;
    using System;
    using System.Linq;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Shared.Reporting.ActivityReport;

    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;

        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup,
            Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            // .Result blocks until the service finishes. A failed task surfaces here as an
            // AggregateException, which the day-view loader catches for each timeline.
            return _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds)
                .Result.SelectMany(a =>
                {
                    // A fresh settings snapshot is read for each calendar, and its shift is used
                    // to align the range ends before the overlap checks.
                    var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

                    // Each event from this calendar shares this one group, and DisplayKey mirrors
                    // the calendar title.
                    var group = createGroup();
                    group.DisplayName = a.Title;
                    group.DisplayKey = group.DisplayName;
                    group.Color = a.Color;
                    group.SourceId = a.Id;

                    return a.CalendarEvents.Where(ee =>
                    {
                        // A timed event is dropped if it starts after the range or ends before it.
                        // All-day events skip both checks.
                        if (!ee.IsAllDay)
                        {
                            var eventStartDateTime = ee.StartTime;
                            if (DateTimeHelper.FromUnshiftedDateTime(eventStartDateTime.DateTime) >
                                to.AsStartDate(dayStartShift))
                            {
                                return false;
                            }

                            var eventEndDateTime = ee.EndTime;
                            if (DateTimeHelper.FromUnshiftedDateTime(eventEndDateTime.DateTime) <
                                from.AsStartDate(dayStartShift))
                            {
                                return false;
                            }

                            return true;
                        }

                        return true;
                    }).Select(e =>
                    {
                        var activity = createActivity();
                        // The group's GroupId prefix keeps ids apart when two calendars hold
                        // events with the same Id.
                        activity.SourceId = group.GroupId + "_" + e.Id;

                        // For example, Summary "Standup" with Location "Room 4" gives "Standup
                        // (Room 4)", and an empty location gives just "Standup".
                        activity.DisplayName = e.Summary + (string.IsNullOrEmpty(e.Location) ? "" : " (" + e.Location + ")");
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(e.Description);
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(e.Description);

                        activity.Group = group;

                        if (e.IsAllDay)
                        {
                            // All-day events span the whole requested range, not their own dates.
                            activity.StartTime = from;
                            activity.EndTime = to;
                        }
                        else
                        {
                            // Clamping keeps the activity inside the range. With from 08:00, to
                            // 18:00 and an event from 07:00 to 09:00, the activity runs from 08:00
                            // to 09:00.
                            activity.StartTime = from > e.StartTime.DateTime ? from : e.StartTime.DateTime;
                            activity.EndTime = to < e.EndTime.DateTime ? to : e.EndTime.DateTime;
                        }

                        activity.IsActive = true;

                        return activity;
                    });
                }).ToArray();
        }
    }
}
