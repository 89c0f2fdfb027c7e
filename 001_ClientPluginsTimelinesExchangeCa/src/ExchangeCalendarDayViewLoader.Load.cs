/*
 * Loads the day view for Exchange calendar timelines. For each timeline it sets any token-based
 * credentials, asks the importer for the events between the two local times and reports that
 * timeline alone to the callback, so the callback runs once per timeline. A failure in one
 * timeline is logged and reported with a null result, and the loop goes on to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public partial class ExchangeCalendarDayViewLoader
	{
		private void Load(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
		                  Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			try
			{
				foreach (var timeline in timelinesWithTimestamps.Keys)
				{
					try
					{
						var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
						if (exchangeTimeline.AccessToken != null)
							credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

						var activities = ExchangeCalendarImporter.GetEvents(exchangeTimeline,
							() => timelineEntityFactory.Create<Group>(timeline),
							() => timelineEntityFactory.Create<Activity>(timeline),
							fromLocalTime, toLocalTime, office365CalendarService, passwordEncryption.Decrypt,
							globalAppSettings.GetSnapshot(null, false).GetDayStartShift());
						// The span is passed as given, with no split into days, and every result
						// carries an empty folder list.
						onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => new DayViewLoadResult(activities, new Folder[0], null)), null);
					}
					catch (Exception ex)
					{
						ApplicationLog.WriteError(ex);
						onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
					}
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				// Reached only when something escapes the per-timeline handling, such as a throw
				// from the callback inside the inner catch. Every timeline then gets a null
				// result, including ones already reported.
				onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
			}
		}
	}
}
