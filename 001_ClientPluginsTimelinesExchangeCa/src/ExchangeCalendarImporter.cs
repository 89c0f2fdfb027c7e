/*
 * Turns calendar events into activities for a requested time range, using one of two sources
 * picked from the timeline's stored settings: a user name with an encrypted password for
 * ExchangeCalendarService, or an access token for Office365CalendarService. The public GetEvents
 * picks the source and fetches a widened range. The matching private overload then filters items
 * against the range, builds display text and assigns each activity to a group.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    /// <summary>
    /// Credentials win over a token, but a password stored without a user name falls through to the
    /// token branch. Both fetches ask for one extra day on each side: from D 00:00 to D+1 00:00
    /// fetches D-1 00:00 to D+2 00:00, and the overloads narrow items back down.
    /// </summary>
    public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup,
        Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalendarService,
        Func<string, string> decryptPassword, TimeSpan dayStartShift)
    {
        if (timeline.Properties.TryGetValue(nameof(ExchangeCalendarTimelineViewModel.EncryptedPassword), out var password))
        {
            if (timeline.Properties.TryGetValue(nameof(ExchangeCalendarTimelineViewModel.UserName), out var userName))
            {
                var items = ExchangeCalendarService.GetCalendarItems((string)userName,
                    decryptPassword((string)password), from.AddDays(-1), to.AddDays(1));

                return GetEvents(getNewActivity, getNewGroup, items.ToArray(), from, to, dayStartShift);
            }
        }

        if (timeline.AccessToken != null)
        {
            var data = office365CalendarService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline)
                .ToArrayAsync().Result;
            var selectedTimezone = office365CalendarService.GetTimezoneSetting(timeline).Result;

            // When no calendars are selected, every calendar's items go into groups with the
            // default name, key and source id.
            return GetEvents(getNewActivity, getNewGroup, data, from, to, dayStartShift, selectedTimezone,
                timeline.SelectedCalendars.IsNullOrEmpty());
        }

        // Reached when neither a user name with a password nor an access token is stored.
        throw new Exception("There is no settings for the timeline");
    }

    private static Activity[] GetEvents(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarWithItems[] calendarsWithItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift,
        Office365TimeZone selectedTimezone,
        bool hasNoSelectedCalendar)
    {
        var activities = new List<Activity>();
        // FindSystemTimeZoneById throws if the service's time zone id is unknown on this machine.
        var office365Timezone = TimeZoneInfo.FindSystemTimeZoneById(selectedTimezone.TimeZone);
        foreach (var calendarWithItems in calendarsWithItems)
        {
            // A new group object is made for each calendar even in default mode.
            var group = hasNoSelectedCalendar
                ? getNewGroup().SetDefaultCalendarGroup()
                : getNewGroup().SetCalendarGroup(calendarWithItems.Calendar.Name, calendarWithItems.Calendar.Color);

            var items = calendarWithItems.Items;
            foreach (var item in items)
            {
                // An all-day item is kept only when its start equals the shifted range start
                // exactly.
                if (item.IsAllDay)
                    if (from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                        continue;

                // A null result skips a timed item; all-day items take their times from the range
                // instead.
                var times = CalendarItemService.GetTimes(item, office365Timezone, from.GetShiftedTime(dayStartShift),
                    to.GetShiftedTime(dayStartShift));
                if (!item.IsAllDay)
                    if (times == null)
                        continue;

                var activity = getNewActivity();
                activity.SourceId = item.Id;
                // Subject "Review", location "Room 2" and categories "A" and "B" give "Review
                // (Room 2) [A, B]"; an empty location or category list adds nothing.
                activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location?.DisplayName)
                    ? ""
                    : " (" + item.Location.DisplayName + ")") + (item.Categories != null && item.Categories.Count > 0
                    ? " [" + String.Join(", ", item.Categories) + "]"
                    : "");
                var description = item.Subject;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                
                if (item.IsAllDay)
                {
                    // All-day items span the whole unshifted range and are marked inactive.
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = times.StartTime;
                    activity.EndTime = times.EndTime;
                }
                activity.Group = group;

                activities.Add(activity);
            }
        }

        return activities.ToArray();
    }
    

    /// <summary>
    /// Name, key and source id share one fixed text, so default groups from different calendars
    /// have the same identity.
    /// </summary>
    private static Group SetDefaultCalendarGroup(this Group group)
    {
        group.DisplayName = "Calendar items";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(103, 148, 235);
        group.SourceId = group.DisplayName;

        return group;
    }

    /// <summary>
    /// The calendar name is the source id, so calendars with equal names share it; an empty color
    /// falls back to the default group color.
    /// </summary>
    private static Group SetCalendarGroup(this Group group, string name, string color)
    {
        group.DisplayName = name;
        group.DisplayKey = group.DisplayName;
        group.Color = !string.IsNullOrEmpty(color) ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(103, 148, 235);
        group.SourceId = name;

        return group;
    }

    /// <summary>
    /// All items share the single group built here, with the default group's values.
    /// </summary>
    private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] items,
        DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        var activities = new List<Activity>();
        var group = getNewGroup();
        group.SourceId = "Calendar items";
        group.DisplayName = "Calendar items";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(103, 148, 235);
        foreach (var item in items)
        {
            if (item.IsAllDayEvent)
                if (from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime())
                    continue;
            // Timed items must overlap the unshifted range; one ending exactly at from or starting
            // exactly at to is dropped.
            if (!item.IsAllDayEvent && (item.End.ToLocalTime() <= from || item.Start.ToLocalTime() >= to))
                continue;
            var activity = getNewActivity();
            activity.SourceId = item.ItemId.Id;
            activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location)
                                                       ? ""
                                                       : " (" + item.Location + ")") + ((item.Categories == null ||
                                                       item.Categories.Length == 0) ? "" :
                                                       " [" + String.Join(", ", item.Categories) + "]");
            var description = item.Subject;
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
            if (item.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Times are clamped to the range: with from 00:00 and to 24:00, an item from 23:00
                // to 01:00 the next day becomes 23:00 to 24:00.
                activity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
                activity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
            }

            activity.Group = group;
            activities.Add(activity);
        }

        return activities.ToArray();
    }
}
