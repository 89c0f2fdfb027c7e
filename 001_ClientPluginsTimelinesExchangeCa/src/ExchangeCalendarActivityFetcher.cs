/*
 * Supplies calendar activities for a timeline. The constructor stores an entity factory, Office
 * 365 credentials, a calendar service, password encryption and app settings. Enumerate passes the
 * timeline, the date range and two factory delegates to EnumerateActivities, then yields the
 * results sorted by end time.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public partial class ExchangeCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly Office365Credentials credentials;
		private readonly Office365CalendarService office365CalendarService;
		private readonly IPE passwordEncryption;
		private readonly GlobalAppSettings globalAppSettings;

		public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
			Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE passwordEncryption,
			GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.credentials = credentials;
			this.office365CalendarService = office365CalendarService;
			this.passwordEncryption = passwordEncryption;
			this.globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// Because this method uses yield, nothing is fetched until the caller iterates. OrderBy
		/// then reads every activity before yielding the first, so the output is in ascending
		/// EndTime order whatever order the source produced.
		/// </summary>
		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
			DefaultNodeBehavior defaultNodeBehavior)
		{
			// These local functions capture timeline, so every group and activity created further
			// down is built by the factory for this same timeline.
			Group CreateGroup() => timelineEntityFactory.Create<Group>(timeline);
			Activity CreateActivity() => timelineEntityFactory.Create<Activity>(timeline);

			var activities = EnumerateActivities(timeline, startDate, endDate, CreateGroup, CreateActivity)
				.OrderBy(a => a.EndTime);

			foreach (var activity in activities)
				yield return activity;
		}
	}
}
