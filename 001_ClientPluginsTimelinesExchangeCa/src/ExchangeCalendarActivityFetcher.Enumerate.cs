/*
 * Yields the Exchange calendar events of a timeline over a span of day numbers, with one importer
 * call per day. It walks from the last day back to the first. When the timeline holds a token, its
 * credentials are set globally before any request is made.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public partial class ExchangeCalendarActivityFetcher
	{
		private IEnumerable<Activity> EnumerateActivities(Timeline timeline, int startDate, int endDate,
			Func<Group> createGroup, Func<Activity> createActivity)
		{
			// The iterator body runs only when enumeration starts, so a timeline of another type
			// fails with an InvalidCastException at that point.
			var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
			if (exchangeTimeline.AccessToken != null)
				credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

			TimeSpan dayStartShift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
			// Both ends are included and the newest day comes first: startDate 10 and endDate 12
			// query days 12, 11 and 10, while a startDate above endDate yields nothing.
			for (var day = endDate; day >= startDate; day--)
			{
				var activities = ExchangeCalendarImporter.GetEvents(exchangeTimeline, createGroup, createActivity,
					WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift),
					WindowsDayStartShiftHelper.AsEndDateTime(day, dayStartShift),
					office365CalendarService, passwordEncryption.Decrypt, dayStartShift);
				foreach (var activity in activities)
					yield return activity;
			}
		}
	}
}
