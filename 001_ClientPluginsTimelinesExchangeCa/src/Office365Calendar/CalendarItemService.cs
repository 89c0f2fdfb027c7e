using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

public static class CalendarItemService
{
    /// <summary>
    /// The item's start and end in the given time zone, clipped to [from, to]; null when the item lies outside.
    /// </summary>
    public static CalendarItemTimes GetTimes(Office365CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
    {
        var start = ToTimeZone(item.Start, timeZone);
        var end = ToTimeZone(item.End, timeZone);
        if (end <= from || start >= to)
            return null;
        return new CalendarItemTimes
        {
            StartTime = start < from ? from : start,
            EndTime = end > to ? to : end
        };
    }

    private static DateTime ToTimeZone(DateTimeTimeZone time, TimeZoneInfo timeZone) =>
        TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified),
            TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone), timeZone);
}

public static class Office365DefaultCalendarColor
{
    /// <summary>The colour of a calendar that has none of its own (ARGB).</summary>
    public static int Get() => ColorHelper.ToArgb("#6794EB");
}
