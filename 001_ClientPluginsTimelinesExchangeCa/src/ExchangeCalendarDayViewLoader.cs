/*
 * Loads day-view data for calendar timelines away from the calling thread. The constructor keeps
 * the same collaborators as the activity fetcher. BeginLoad queues Load on a worker thread,
 * passing it the timelines with their timestamps, the local time range and the completion
 * callback.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public partial class ExchangeCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly Office365Credentials credentials;
		private readonly Office365CalendarService office365CalendarService;
		private readonly IPE passwordEncryption;
		private readonly GlobalAppSettings globalAppSettings;

		public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
			Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE passwordEncryption,
			GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.credentials = credentials;
			this.office365CalendarService = office365CalendarService;
			this.passwordEncryption = passwordEncryption;
			this.globalAppSettings = globalAppSettings;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
		                      Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			// BeginLoad returns at once, and the lambda captures its arguments for Load. Because
			// this method returns void, onLoadComplete is the only channel through which results
			// or an exception can reach the caller.
			ThreadHelper.QueueUserWorkItem(() => Load(timelinesWithTimestamps, fromLocalTime, toLocalTime, onLoadComplete));
		}
	}
}
