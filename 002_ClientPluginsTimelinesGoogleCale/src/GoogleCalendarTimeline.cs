/*
 * Adds two settings to a plugin timeline, a group color and the calendars to show, both kept in
 * the base Properties store. Each setting is stored under a key equal to its own property name.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Represents a Google Calendar timeline.
    /// </summary>
    public class GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        : Timeline(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
        public int GroupColor
        {
            get
            {
                return GetPropertyValueOrDefault<int>(nameof(GroupColor));
            }
            set
            {
                Properties[nameof(GroupColor)] = value;
            }
        }

        /// <summary>
        /// Gets or sets the list of calendars to show.
        /// </summary>
        public string[] CalendarsToShow
        {
            get
            {
                return GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
            }
            set
            {
                // This literal key matches the nameof(CalendarsToShow) key read by the getter, so
                // renaming the property requires updating this string too.
                Properties["CalendarsToShow"] = value;
            }
        }
    }
}
