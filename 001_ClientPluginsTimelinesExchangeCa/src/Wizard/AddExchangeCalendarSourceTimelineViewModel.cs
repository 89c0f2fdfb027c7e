/*
 * A single-page wizard view model that creates or edits an Exchange calendar timeline. When an
 * existing timeline is being edited, OnViewLoaded copies its title and interval into the form,
 * loads its stored credentials and starts a connection test. TestConnection refreshes the token
 * and fills CalendarList, pre-checking previously selected calendars. CanMoveToNextPage runs
 * SaveConfiguration on the UI dispatcher, which writes title, interval, credentials, color and
 * checked calendar ids into a new or existing timeline and adds or updates it in the wizard state.
 * A connection test and OnCancel share cancellationTokenSource.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		readonly ITimelineFactory timelineFactory;
		readonly Office365Authentication authentication;
		readonly Office365Credentials credentials;
		readonly Office365CalendarService office365Calendar;
		/// <summary>
		/// Set only in OnViewLoaded when editing; TestConnection passes its negation as the first
		/// argument of RefreshTokenSilentlyAsync.
		/// </summary>
		bool clearTokenCache;
		string updateInterval;
		string title;
		bool connectionStatusVisible;
		bool isAuthSuccess;
		Exception error;
		bool noCalendarsSelectedMessageVisible;
		string connectionErrorHelpTopic;
		bool calendarListVisible;
		Office365CalendarViewModelItem[] calendarList;
		/// <summary>
		/// Created at the start of each TestConnection run and nulled in its finally block, so
		/// OnCancel only acts while a test is in progress.
		/// </summary>
		CancellationTokenSource cancellationTokenSource;

		public DelegateCommand TestConnectionCommand { get; set; }

		public string UpdateInterval
		{
			get { return updateInterval; }
			set
			{
				if (updateInterval == value)
					return;
				updateInterval = value;
				OnPropertyChanged(nameof(UpdateInterval));
			}
		}

		public string Title
		{
			get { return title; }
			set
			{
				if (title == value)
					return;
				title = value;
				OnPropertyChanged(nameof(Title));
			}
		}

		public bool ConnectionStatusVisible
		{
			get { return connectionStatusVisible; }
			set
			{
				if (connectionStatusVisible == value)
					return;
				connectionStatusVisible = value;
				OnPropertyChanged(nameof(ConnectionStatusVisible));
			}
		}

		public bool IsAuthSuccess
		{
			get { return isAuthSuccess; }
			set
			{
				if (isAuthSuccess == value)
					return;
				isAuthSuccess = value;
				OnPropertyChanged(nameof(IsAuthSuccess));
			}
		}

		public Exception Error
		{
			get { return error; }
			set
			{
				if (error == value)
					return;
				error = value;
				OnPropertyChanged(nameof(Error));
			}
		}

		public bool NoCalendarsSelectedMessageVisible
		{
			get { return noCalendarsSelectedMessageVisible; }
			set
			{
				if (noCalendarsSelectedMessageVisible == value)
					return;
				noCalendarsSelectedMessageVisible = value;
				OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
			}
		}

		public string ConnectionErrorHelpTopic
		{
			get { return connectionErrorHelpTopic; }
			set
			{
				if (connectionErrorHelpTopic == value)
					return;
				connectionErrorHelpTopic = value;
				OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
			}
		}

		public bool CalendarListVisible
		{
			get { return calendarListVisible; }
			set
			{
				if (calendarListVisible == value)
					return;
				calendarListVisible = value;
				OnPropertyChanged(nameof(CalendarListVisible));
			}
		}

		public Office365CalendarViewModelItem[] CalendarList
		{
			get { return calendarList; }
			set
			{
				if (calendarList == value)
					return;
				calendarList = value;
				OnPropertyChanged(nameof(CalendarList));
			}
		}

		public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials,
			Office365Authentication authentication, Office365CalendarService office365CalendarService)
		{
			this.timelineFactory = timelineFactory;
			this.credentials = credentials;
			this.authentication = authentication;
			this.office365Calendar = office365CalendarService;

			Name = Translation.Current["Add Exchange calendar"];
			Title = Translation.Current["Add Exchange calendar"];
			// Seconds kept as text for the input field; 900 seconds is 15 minutes.
			UpdateInterval = "900";
			HelpTopic = WebTopics.HelpAddExchangeTimeline;

			IsAuthSuccess = false;

			// Enabled from the start for new timelines; edit mode disables it after the automatic
			// test in OnViewLoaded.
			TestConnectionCommand = new DelegateCommand(TestConnection)
			{
				CanExecute = true
			};
			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			if (State.EditedTimeline != null)
			{
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Exchange calendar"] : State.EditedTimeline.DisplayName;
				// Invariant culture keeps the text parseable by int.Parse. For example, 900
				// becomes "900", while a fractional value fails int.TryParse in CanMoveToNextPage
				// and is replaced by "900".
				UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
				ExchangeCalendarTimeline editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
				if (editedTimeline.AccessToken != null)
				{
					// The timeline's stored tokens reach the shared credentials only when an
					// access token was saved.
					credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
				}
				clearTokenCache = true;
				// TestConnection is async void and is not awaited, so the next line runs as soon
				// as it yields. On success the button stays disabled, and a failure re-enables it
				// through the catch block.
				TestConnection();
				TestConnectionCommand.CanExecute = false;
			}
		}

		/// <summary>
		/// Clears the previous error and status flags, then refreshes the token and loads
		/// calendars. Because it is async void, every failure is caught here and shown through
		/// Error and ConnectionStatusVisible.
		/// </summary>
		async void TestConnection()
		{
			Error = null;
			ConnectionStatusVisible = false;
			NoCalendarsSelectedMessageVisible = false;
			try
			{
				IsRefreshing = true;
				cancellationTokenSource = new CancellationTokenSource();
				ShowCancelButton = true;

				// A failed token refresh skips calendar loading and goes straight to the catch
				// block.
				await authentication.RefreshTokenSilentlyAsync(!clearTokenCache, cancellationTokenSource.Token).ConfigureAwait(false);
				await ConnectToCalendarAndBuildCalendarsList().ConfigureAwait(false);

				IsAuthSuccess = true;
			}
			catch (Exception x)
			{
				Error = x;
				// Marshalled to the UI dispatcher because, after ConfigureAwait(false), this code
				// may run on a pool thread.
				Application.Current.Dispatcher.Invoke(EnableTestConnectionCommand);
				ApplicationLog.WriteError(x);
				ConnectionStatusVisible = true;
				CalendarListVisible = false;
				IsAuthSuccess = false;
			}
			finally
			{
				ShowCancelButton = false;
				IsRefreshing = false;
				// Nulling the source ends the window in which OnCancel can cancel this run.
				cancellationTokenSource = null;
			}
		}

		async Task ConnectToCalendarAndBuildCalendarsList()
		{
			ExchangeCalendarTimeline editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
			// The selected ids are marked on the same item objects that are assigned to
			// CalendarList on the next line.
			Office365CalendarViewModelItem[] viewModelItems = await office365Calendar.GetCalendarViewModelItems();
			CalendarList = viewModelItems;
			if (editedTimeline != null && editedTimeline.SelectedCalendars != null)
			{
				viewModelItems.Each(a =>
				{
					if (editedTimeline.SelectedCalendars.Contains(a.Id))
						a.IsChecked = true;
				});
			}

			CalendarListVisible = true;
		}

		int GetSelectedColor()
		{
			if (State.EditedTimeline != null)
			{
				return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
			}

			// Color for a new timeline, built from RGB 190, 171, 170.
			return ColorHelper.RgbValuesToColor(190, 171, 170);
		}

		/// <summary>
		/// Returns true only after the timeline has been added to or updated in the wizard state.
		/// It returns false when no calendar is checked, or when any exception occurs, in which
		/// case Error is set and IsAuthSuccess is cleared.
		/// </summary>
		bool SaveConfiguration()
		{
			try
			{
				ExchangeCalendarTimeline editedTimeline;
				if (State.EditedTimeline == null)
				{
					editedTimeline = (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
					editedTimeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
				}
				else
				{
					editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
				}

				editedTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Exchange Calendar"];
				// An empty value falls back to 900 seconds; "600" gives a 10-minute interval. Text
				// that is not a number throws, and the catch below handles it.
				editedTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 900 : int.Parse(UpdateInterval));
				// Stored as an ISO 8601 string rather than a DateTime.
				editedTimeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
				((ConcurrentDictionary<string, object>)editedTimeline.Properties).TryRemove(ExchangeCalendarLoaderPluginConstants.CodeVerifierPropertyKey, out _);
				editedTimeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
				((ConcurrentDictionary<string, object>)editedTimeline.Properties).TryRemove(ExchangeCalendarLoaderPluginConstants.AuthorizationCodePropertyKey, out _);
				editedTimeline.Color = GetSelectedColor();
				editedTimeline.AccessToken = credentials.AccessToken;
				if (credentials.SerializedTokenCache != null)
				{
					// Each element of the token cache is widened to one int in the stored array.
					editedTimeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(a => (int)a).ToArray();
				}

				editedTimeline.SourceAddress = "";
				// At least one checked calendar is required before anything is added to or updated
				// in the wizard state.
				Office365CalendarViewModelItem[] selectedCalendars = CalendarList.Where(a => a.IsChecked).ToArray();
				if (!selectedCalendars.Any())
				{
					ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["Select at least one calendar to import."], Translation.Current["No calendars selected"],
						MessageButtons.Ok);
					NoCalendarsSelectedMessageVisible = true;
					return false;
				}

				NoCalendarsSelectedMessageVisible = false;
				editedTimeline.SelectedCalendars = selectedCalendars.Select(a => a.Id).ToArray();
				// Whether the wizard was opened with a timeline decides between adding and
				// updating.
				if (State.EditedTimeline == null)
				{
					State.AddTimeline(editedTimeline);
				}
				else
				{
					State.UpdateTimeline(editedTimeline);
				}

				return true;
			}
			catch (Exception error)
			{
				IsAuthSuccess = false;
				Error = error;
			}

			return false;
		}

		/// <summary>
		/// This is the only page, so there is no next page to return.
		/// </summary>
		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			return null;
		}

		public override bool IsLastPage => true;

		/// <summary>
		/// Does nothing unless a connection test is running; otherwise it cancels the test,
		/// disposes the source and closes the wizard with Cancel.
		/// </summary>
		protected override void OnCancel()
		{
			if (cancellationTokenSource != null)
			{
				cancellationTokenSource.Cancel();
				cancellationTokenSource.Dispose();
				OnCloseRequested(MessageButtons.Cancel);
			}
		}

		/// <summary>
		/// Sets CanExecute and returns the assigned value, true, so it can be passed to
		/// Dispatcher.Invoke.
		/// </summary>
		bool EnableTestConnectionCommand()
		{
			return TestConnectionCommand.CanExecute = true;
		}

		public override Task<bool> CanMoveToNextPage()
		{
			// Starts on a pool thread, then marshals to the UI dispatcher, so normalising the
			// interval, saving and any message box all run on the UI thread.
			return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
			{
				// An empty or non-integer interval is reset to "900", so int.Parse in
				// SaveConfiguration receives a number.
				if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
				{
					UpdateInterval = "900";
				}
				if (SaveConfiguration())
				{
					return true;
				}
				// Shows connection status only when the failure was not the no-calendars case. A
				// save exception shows it, while an empty selection, which sets
				// NoCalendarsSelectedMessageVisible, hides it.
				ConnectionStatusVisible = NoCalendarsSelectedMessageVisible == false;
				return false;
			}));
		}
	}
}
