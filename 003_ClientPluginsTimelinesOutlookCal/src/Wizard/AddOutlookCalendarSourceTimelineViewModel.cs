/*
 * Wizard page that lets the user pick Outlook calendar folders and settings, then creates or
 * updates an Outlook calendar timeline in the shared wizard state. On load it lists every calendar
 * folder, checks a lone folder automatically, and when editing restores the checked folders,
 * title, interval and category setting from the edited timeline. Moving on runs on the UI
 * dispatcher: a non-numeric interval is reset to 600, then the timeline is saved, and a failed
 * save shows the connection status and keeps the page open. A new timeline gets today's events
 * imported before it is added to the state.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
	private readonly ITimelineFactory timelineFactory;
	private readonly ITimelineEntityFactory timelineEntityFactory;
	private readonly GlobalAppSettings globalAppSettings;
	/// <summary>
	/// Interval in seconds held as text for binding; it is parsed only when saving, and its default
	/// is "600".
	/// </summary>
	private string updateInterval;
	private string title;
	private List<OutlookCalendarModelItem> outlookCalendars;
	private bool connectionStatusVisible;
	private Exception error;
	private bool useCategories;

	public string UpdateInterval
	{
		get
		{
			return updateInterval;
		}

		set
		{
			if (updateInterval == value)
			{
				return;
			}

			updateInterval = value;
			OnPropertyChanged(nameof(UpdateInterval));
		}
	}

	public string Title
	{
		get
		{
			return title;
		}

		set
		{
			if (title == value)
			{
				return;
			}

			title = value;
			OnPropertyChanged(nameof(Title));
		}
	}

	public List<OutlookCalendarModelItem> OutlookCalendars
	{
		get
		{
			return outlookCalendars;
		}

		set
		{
			if (outlookCalendars == value)
			{
				return;
			}

			outlookCalendars = value;
			OnPropertyChanged(nameof(OutlookCalendars));
		}
	}

	public bool ConnectionStatusVisible
	{
		get
		{
			return connectionStatusVisible;
		}

		set
		{
			if (connectionStatusVisible == value)
			{
				return;
			}

			connectionStatusVisible = value;
			OnPropertyChanged(nameof(ConnectionStatusVisible));
		}
	}

	public Exception Error
	{
		get
		{
			return error;
		}

		set
		{
			if (error == value)
			{
				return;
			}

			error = value;
			OnPropertyChanged(nameof(Error));
		}
	}

	/// <summary>
	/// Computed from OutlookCalendars, whose setter does not raise this property, so OnViewLoaded
	/// raises it by hand.
	/// </summary>
	public bool MultipleCalendars
	{
		get
		{
			return OutlookCalendars != null && OutlookCalendars.Count > 1;
		}
	}

	public bool UseCategories
	{
		get
		{
			return useCategories;
		}

		set
		{
			if (useCategories == value)
			{
				return;
			}

			useCategories = value;
			OnPropertyChanged(nameof(UseCategories));
		}
	}

	public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
	{
		this.timelineFactory = timelineFactory;
		this.timelineEntityFactory = timelineEntityFactory;
		this.globalAppSettings = globalAppSettings;
		Name = Translation.Current["AddOutlookCalendarSource.TimelineName"];
		Title = Translation.Current["AddOutlookCalendarSource.TimelineName"];
		UpdateInterval = "600";
		HelpTopic = WebTopics.HelpAddOutlookTimeline;
		UseCategories = true;
	}

	public override void OnViewLoaded(bool isReloaded)
	{
		base.OnViewLoaded(isReloaded);
		try
		{
			// If listing folders fails, the error is shown and the wizard closes with Cancel; the
			// return stops the later steps from running on a null list.
			OutlookCalendars = (from folder in OutlookCalendarImporter.GetAllCalendarFolders()
								select new OutlookCalendarModelItem
								{
									OutlookCalendarFolder = folder
								}).ToList();
		}
		catch (Exception error)
		{
			ViewHelper.ShowError(WindowHost, error);
			OnCloseRequested(MessageButtons.Cancel);
			return;
		}

		// With exactly one folder it is pre-checked, so the user can save without touching the
		// list.
		if (OutlookCalendars.Count == 1)
		{
			OutlookCalendars[0].IsChecked = true;
		}

		if (State.EditedTimeline != null)
		{
			// Checks each listed folder whose Id matches a calendar stored on the edited timeline.
			// A stored calendar whose folder is no longer listed stays unchecked, so SaveTimeline
			// leaves it out.
			foreach (OutlookCalendarModelItem item in from a in OutlookCalendars
													  where ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(b => b.OutlookCalendarId == a.OutlookCalendarFolder.Id)
													  select a)
			{
				item.IsChecked = true;
			}

			Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? State.EditedTimeline.DisplayName : Translation.Current["AddOutlookCalendarSource.TimelineName"];
			// A 10-minute interval becomes "600".
			UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
			UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
		}

		OnPropertyChanged(nameof(MultipleCalendars));
	}

	public override Task<bool> CanMoveToNextPage()
	{
		// Property setters and SaveTimeline run on the UI thread through the dispatcher, while the
		// caller gets an awaitable task.
		return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
		{
			// Text such as "abc", or a number too large for int, is reset to "600" so that
			// int.Parse in SaveTimeline gets valid input.
			if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
			{
				UpdateInterval = "600";
			}

			if (SaveTimeline())
			{
				return true;
			}

			ConnectionStatusVisible = true;
			return false;
		}));
	}

	/// <summary>
	/// Keeps a calendar's existing color when editing; calendars not found on the edited timeline,
	/// and all calendars on a new timeline, get the fixed default RGB color.
	/// </summary>
	private int GetColor(string id)
	{
		if (State.EditedTimeline != null)
		{
			OutlookCalendar outlookCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(a => a.OutlookCalendarId == id);
			if (outlookCalendar != null)
			{
				return outlookCalendar.Color;
			}
		}

		return ColorHelper.RgbValuesToColor(176, 128, 145);
	}

	private bool SaveTimeline()
	{
		try
		{
			List<OutlookCalendar> calendars = (from a in OutlookCalendars
										  where a.IsChecked
										  select new OutlookCalendar
										  {
											  Name = a.OutlookCalendarFolder.Name,
											  OutlookCalendarId = a.OutlookCalendarFolder.Id,
											  Color = GetColor(a.OutlookCalendarFolder.Id)
										  }).ToList();
			// With no calendar checked nothing is saved and Error is left unchanged; the caller
			// then shows the connection status.
			if (calendars.Count == 0)
			{
				return false;
			}

			OutlookCalendarTimeline timeline;
			bool isNew = State.EditedTimeline == null;
			if (isNew)
			{
				timeline = (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, "OutlookCalendar");
				timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
			}
			else
			{
				timeline = (OutlookCalendarTimeline)State.EditedTimeline;
			}

			timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["AddOutlookCalendarSource.TimelineName"] : Title;
			timeline.UpdateInterval = TimeSpan.FromSeconds(!string.IsNullOrEmpty(UpdateInterval) ? int.Parse(UpdateInterval) : 600);
			timeline.SourceAddress = "";
			timeline.UseCategories = UseCategories;
			timeline.OutlookCalendars = calendars;
			if (isNew)
			{
				// Only for a new timeline: imports events from today's midnight to tomorrow's
				// midnight, applying the configured day start shift, with groups and activities
				// created for this timeline. Any exception here reaches the catch, so the timeline
				// is not added.
				OutlookCalendarImporter.GetEvents(calendars, UseCategories, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), Clock.Now().Date, Clock.Now().AddDays(1).Date, globalAppSettings.GetSnapshot().GetDayStartShift());
				State.AddTimeline(timeline);
			}
			else
			{
				State.UpdateTimeline(timeline);
			}

			return true;
		}
		catch (Exception ex)
		{
			// Exposes the failure for binding; returning false keeps the user on this page.
			Error = ex;
			return false;
		}
	}

	/// <summary>
	/// This page is the only step: there is no next page and IsLastPage is true, so a successful
	/// CanMoveToNextPage finishes the wizard.
	/// </summary>
	public override WizardModel<TimelineEditorWizardState> GetNextPage()
	{
		return null;
	}

	public override bool IsLastPage => true;
}
