// Stand-in calendar servers: the data file they answer from.
namespace StandInServers;

public class Data
{
    /// <summary>The bearer token that Graph and Google requests must carry.</summary>
    public string Token { get; set; } = "";
    /// <summary>The mailbox time zone (a Windows ID) that Graph reports.</summary>
    public string TimeZone { get; set; } = "UTC";
    public int PageSize { get; set; } = 10;
    /// <summary>The Exchange Web Services account (Basic authentication); its default calendar is the one served.</summary>
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public List<Calendar> Calendars { get; set; } = new();
}

public class Calendar
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    public string? Color { get; set; }
    public List<Event> Events { get; set; } = new();
}

public class Event
{
    public string Id { get; set; } = "";
    public string Subject { get; set; } = "";
    public string? Location { get; set; }
    public string? Description { get; set; }
    public List<string> Categories { get; set; } = new();
    public bool IsAllDay { get; set; }
    /// <summary>A time with its offset; for an all-day event its first date.</summary>
    public DateTimeOffset Start { get; set; }
    /// <summary>A time with its offset; for an all-day event the date after its last.</summary>
    public DateTimeOffset End { get; set; }

    /// <summary>The event's span; all-day dates count in the given time zone.</summary>
    public (DateTimeOffset Start, DateTimeOffset End) Span(TimeZoneInfo timeZone) => IsAllDay
        ? (AtMidnight(Start, timeZone), AtMidnight(End, timeZone))
        : (Start, End);

    public bool Meets(TimeZoneInfo timeZone, DateTimeOffset from, DateTimeOffset to)
    {
        var (start, end) = Span(timeZone);
        return start < to && end > from;
    }

    private static DateTimeOffset AtMidnight(DateTimeOffset date, TimeZoneInfo timeZone) =>
        new(date.Date, timeZone.GetUtcOffset(date.Date));
}
