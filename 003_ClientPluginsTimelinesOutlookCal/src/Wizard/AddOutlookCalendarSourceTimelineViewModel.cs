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

public class
	AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
	private readonly ITimelineFactory timelineFactory;
	private readonly ITimelineEntityFactory timelineEntityFactory;
	private readonly GlobalAppSettings globalAppSettings;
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
			bool flag = updateInterval == value;
			if (flag)
			{
				return;
			}

			updateInterval = value;
			base.OnPropertyChanged("UpdateInterval");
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
			bool flag = title == value;
			if (flag)
			{
				return;
			}

			title = value;
			base.OnPropertyChanged("Title");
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
			bool flag = outlookCalendars == value;
			if (flag)
			{
				return;
			}

			outlookCalendars = value;
			base.OnPropertyChanged("OutlookCalendars");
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
			bool flag = connectionStatusVisible == value;
			if (flag)
			{
				return;
			}

			connectionStatusVisible = value;
			base.OnPropertyChanged("ConnectionStatusVisible");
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
			bool flag = error == value;
			if (flag)
			{
				return;
			}

			error = value;
			base.OnPropertyChanged("Error");
		}
	}

	public bool MultipleCalendars
	{
		get
		{
			bool flag = OutlookCalendars == null;
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				result = (OutlookCalendars.Count > 1);
			}

			return result;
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
			bool flag = useCategories == value;
			if (flag)
			{
				return;
			}

			useCategories = value;
			base.OnPropertyChanged("UseCategories");
		}
	}

	public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
	{
		this.timelineFactory = timelineFactory;
		this.timelineEntityFactory = timelineEntityFactory;
		this.globalAppSettings = globalAppSettings;
		base.Name = Translation.Current["AddOutlookCalendarSource.TimelineName"];
		Title = Translation.Current["AddOutlookCalendarSource.TimelineName"];
		UpdateInterval = "600";
		base.HelpTopic = WebTopics.HelpAddOutlookTimeline;
		UseCategories = true;
	}

	public override void OnViewLoaded(bool isReloaded)
	{
		base.OnViewLoaded(isReloaded);
		try
		{
			OutlookCalendars = (from folder in OutlookCalendarImporter.GetAllCalendarFolders()
								select new OutlookCalendarModelItem
								{
									OutlookCalendarFolder = folder
								}).ToList();
		}
		catch (Exception error)
		{
			ViewHelper.ShowError(base.WindowHost, error);
			OnCloseRequested(MessageButtons.Cancel);
			return;
		}

		bool flag = OutlookCalendars.Count == 1;
		if (flag)
		{
			OutlookCalendars[0].IsChecked = true;
		}

		bool flag2 = base.State.EditedTimeline != null;
		if (flag2)
		{
			foreach (OutlookCalendarModelItem item in from a in OutlookCalendars
													  where ((OutlookCalendarTimeline)base.State.EditedTimeline).OutlookCalendars.Any((OutlookCalendar b) => b.OutlookCalendarId == a.OutlookCalendarFolder.Id)
													  select a)
			{
				item.IsChecked = true;
			}

			Title = ((!string.IsNullOrEmpty(base.State.EditedTimeline.DisplayName)) ? base.State.EditedTimeline.DisplayName : Translation.Current["AddOutlookCalendarSource.TimelineName"]);
			UpdateInterval = base.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
			UseCategories = ((OutlookCalendarTimeline)base.State.EditedTimeline).UseCategories;
		}

		OnPropertyChanged("MultipleCalendars");
	}

	public override Task<bool> CanMoveToNextPage()
	{
		return Task.Run(() => Application.Current.Dispatcher.Invoke(delegate
		{
			bool result;
			if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
			{
				UpdateInterval = "600";
			}

			if (SaveTimeline())
			{
				result = true;
			}
			else
			{
				ConnectionStatusVisible = true;
				result = false;
			}

			return result;
		}));
	}

	private int GetColor(string Id)
	{
		bool flag = base.State.EditedTimeline != null;
		if (flag)
		{
			OutlookCalendar outlookCalendar = ((OutlookCalendarTimeline)base.State.EditedTimeline).OutlookCalendars.SingleOrDefault((OutlookCalendar a) => a.OutlookCalendarId == Id);
			bool flag2 = outlookCalendar != null;
			if (flag2)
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
			List<OutlookCalendar> list = (from a in OutlookCalendars
										  where a.IsChecked
										  select new OutlookCalendar
										  {
											  Name = a.OutlookCalendarFolder.Name,
											  OutlookCalendarId = a.OutlookCalendarFolder.Id,
											  Color = GetColor(a.OutlookCalendarFolder.Id)
										  }).ToList();
			bool flag = list.Count == 0;
			if (flag)
			{
				return false;
			}

			OutlookCalendarTimeline create;
			bool isNew = base.State.EditedTimeline == null;
			if (isNew)
			{
				create = (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, "OutlookCalendar");
				create.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
			}
			else
			{
				create = (OutlookCalendarTimeline)base.State.EditedTimeline;
			}

			create.DisplayName = (string.IsNullOrEmpty(Title) ? Translation.Current["AddOutlookCalendarSource.TimelineName"] : Title);
			create.UpdateInterval = TimeSpan.FromSeconds((double)((!string.IsNullOrEmpty(UpdateInterval)) ? int.Parse(UpdateInterval) : 600));
			create.SourceAddress = "";
			create.UseCategories = UseCategories;
			create.OutlookCalendars = list;
			if (isNew)
			{
				OutlookCalendarImporter.GetEvents(list, UseCategories, () => timelineEntityFactory.Create<Group>(create), () => timelineEntityFactory.Create<Activity>(create), Clock.Now().Date, Clock.Now().AddDays(1).Date, globalAppSettings.GetSnapshot().GetDayStartShift());
				base.State.AddTimeline(create);
			}
			else
			{
				base.State.UpdateTimeline(create);
			}

			return true;
		}
		catch (Exception ex)
		{
			Error = ex;
			return false;
		}
	}

	public override WizardModel<TimelineEditorWizardState> GetNextPage()
	{
		return null;
	}

	public override bool IsLastPage => true;
}
