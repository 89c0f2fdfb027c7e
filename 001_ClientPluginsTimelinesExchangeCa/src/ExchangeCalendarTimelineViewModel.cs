namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>The properties that timelines of earlier versions saved for Exchange Web Services.</summary>
public class ExchangeCalendarTimelineViewModel
{
    public string UserName { get; set; }
    public string EncryptedPassword { get; set; }
}
