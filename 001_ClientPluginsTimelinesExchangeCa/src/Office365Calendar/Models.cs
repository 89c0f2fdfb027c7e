/*
 * Shapes of the Graph JSON that the calendar API calls deserialize into, plus a calendar paired
 * with its items and the clipped span that CalendarItemService computes.
 */
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

public class Office365Calendar
{
    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Graph names this flag isDefaultCalendar, so the property maps it explicitly.
    /// </summary>
    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
    /// <summary>"#RRGGBB", or empty where the calendar has no colour of its own.</summary>
    [JsonPropertyName("hexColor")]
    public string Color { get; set; }
}

/// <summary>
/// Holds a calendar together with its items, both fixed at construction.
/// </summary>
public class CalendarWithItems(Office365Calendar calendar, Office365CalendarItem[] items)
{
    public Office365Calendar Calendar { get; } = calendar;
    public Office365CalendarItem[] Items { get; } = items;
}

public class Office365TimeZone
{
    /// <summary>The mailbox's time zone, a Windows time zone ID.</summary>
    public string TimeZone { get; set; }
}

public class Office365CalendarItem
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public bool IsAllDay { get; set; }
    /// <summary>
    /// Start and End are wall-clock times paired with the zone they belong to; CalendarItemService
    /// converts them into the wanted zone before clipping.
    /// </summary>
    public DateTimeTimeZone Start { get; set; }
    public DateTimeTimeZone End { get; set; }
    public Office365Location Location { get; set; }
    public List<object> Categories { get; set; }
}

public class DateTimeTimeZone
{
    public DateTime DateTime { get; set; }
    public string TimeZone { get; set; }
}

public class Office365Location
{
    public string DisplayName { get; set; }
}

public class CalendarItemTimes
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
}
