/*
 * Connects a Google Calendar account and lets the user choose which of its calendars a timeline
 * shows, as the only page of a wizard. For a new timeline, the Authorize command requests OAuth
 * credentials under a freshly generated login key and then loads the calendar list. For an
 * existing timeline, loading the view reloads the list with the timeline's stored key and
 * pre-checks its saved calendars. Cancel stops a pending authorization through a shared token
 * source. Moving past the page runs SaveTimeline on the UI dispatcher, which adds a new timeline
 * or updates the edited one.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		/// <summary>
		/// A new GUID for each instance: Authorize stores credentials under it, and it becomes the
		/// TimelineKey of a newly created timeline, so a new timeline's calendars are read with the
		/// same key its credentials were requested under.
		/// </summary>
		private readonly string uniqueUserLogin = Guid.NewGuid().ToString();

		private readonly ITimelineFactory timelineFactory;

		public DelegateCommand AuthorizeCommand { get; private set; }

		private readonly GoogleCalendarService googleCalendarService;
		
		private string title;
		public string Title
		{
			get { return this.title; }
			set
			{
				if (this.title == value)
					return;

				this.title = value;
				OnPropertyChanged(nameof(Title));
			}
		}

		private bool connectionStatusVisible;
		public bool ConnectionStatusVisible
		{
			get { return this.connectionStatusVisible; }
			set
			{
				if (this.connectionStatusVisible == value)
					return;
				
				this.connectionStatusVisible = value;
				OnPropertyChanged(nameof(ConnectionStatusVisible));
				// ConnectionSuccessful is computed, so it is raised here too, making bindings
				// re-read it whenever the status area is shown or hidden.
				OnPropertyChanged(nameof(ConnectionSuccessful));
			}
		}

		private Exception error;
		public Exception Error
		{
			get { return this.error; }
			set
			{
				if (this.error == value)
					return;

				this.error = value;
				OnPropertyChanged(nameof(Error));
				// Each distinct exception assigned here is also shown to the user at once;
				// assigning the same instance again shows nothing.
				ViewHelper.ShowError(WindowHost, this.error);
			}
		}

		private GoogleCalendarListItem[] calendarList;
		public GoogleCalendarListItem[] CalendarList
		{
			get { return this.calendarList; }
			set
			{
				if (this.calendarList == value)
					return;

				this.calendarList = value;
				OnPropertyChanged(nameof(CalendarList));
			}
		}

		private bool calendarListVisible;
		public bool CalendarListVisible
		{
			get { return this.calendarListVisible; }
			set
			{
				if (this.calendarListVisible == value)
					return;

				this.calendarListVisible = value;
				OnPropertyChanged(nameof(CalendarListVisible));
			}
		}

		private string connectionErrorHelpTopic;
		public string ConnectionErrorHelpTopic
		{
			get { return this.connectionErrorHelpTopic; }
			set
			{
				if (this.connectionErrorHelpTopic == value)
					return;

				this.connectionErrorHelpTopic = value;
				OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
			}
		}

		/// <summary>
		/// Editing an existing timeline counts as connected. A new timeline counts only once
		/// credentials exist. Any recorded error makes this false, so a failed Authorize
		/// (credential null, Error set) gives false.
		/// </summary>
		public bool ConnectionSuccessful => (State.EditedTimeline != null || this.userCredential != null) && this.Error == null;

		private UserCredential userCredential;
		private System.Threading.CancellationTokenSource tokenSource;

		public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
		{
			this.timelineFactory = timelineFactory;
			this.googleCalendarService = googleCalendarService;
			Name = Translation.Current["Timelines_Google:GoogleCalendar"];
			Title = Translation.Current["Timelines_Google:GoogleCalendar"];
			HelpTopic = WebTopics.HelpAddGoogleTimeline;
			AuthorizeCommand = new DelegateCommand(Authorize);
			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

		public override async void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			if (State.EditedTimeline != null)
			{
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Timelines_Google:GoogleCalendar"] : State.EditedTimeline.DisplayName;

				try
				{
					await LoadCalendars();
				}
				catch (Exception e)
				{
					Error = e;
				}
			}
			
			// Only new timelines can be authorized; an edited timeline reuses the key it was saved
			// with.
			AuthorizeCommand.CanExecute = State.EditedTimeline == null;
		}

		/// <summary>
		/// Exceptions are caught inside because this async void method is run by a command. The
		/// calendar list is loaded whatever the authorization outcome, including cancellation.
		/// </summary>
		private async void Authorize()
		{
			try
			{
				IsRefreshing = true;
				ShowCancelButton = true;
				tokenSource = new System.Threading.CancellationTokenSource();
				await GetCredentialsAsync(tokenSource.Token);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception e)
			{
				userCredential = null;
				Error = e;
			}
			finally
			{
				ShowCancelButton = false;
				IsRefreshing = false;
				// Clearing the source limits OnCancel's effect to the time while credentials are
				// awaited.
				tokenSource = null;
			}

			try
			{
				await LoadCalendars();
			}
			catch (Exception e)
			{
				Error = e;
			}
			
			OnPropertyChanged(nameof(ConnectionSuccessful));
			ConnectionStatusVisible = true;
		}

		protected override void OnCancel()
		{
			// Only while Authorize is waiting does Cancel stop the request, dispose the source and
			// ask the wizard to close; otherwise this override does nothing.
			if (this.tokenSource != null)
			{
				this.tokenSource.Cancel();
				this.tokenSource.Dispose();
				OnCloseRequested(MessageButtons.Cancel);
			}
		}

		private async Task LoadCalendars()
		{
			// EditedTimeline must be a GoogleCalendarTimeline or null, or this cast throws.
			var editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
			if (editedTimeline == null)
				CalendarList = await googleCalendarService.GetCalendarList(uniqueUserLogin);
			else
			{
				CalendarList = await googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);
				if (editedTimeline.CalendarsToShow != null)
				{
					// Pre-checks calendars saved earlier: stored ids {"a"} and listed calendars a
					// and b leave only a checked.
					CalendarList.Each(cal =>
					{
						if (editedTimeline.CalendarsToShow.Contains(cal.Id))
							cal.IsChecked = true;
					});
				}
			}

			CalendarListVisible = true;
		}

		private bool SaveTimeline()
		{
			ConnectionStatusVisible = false;

			GoogleCalendarTimeline result;

			if (State.EditedTimeline != null)
			{
				result = (GoogleCalendarTimeline)State.EditedTimeline;
			}
			else if (this.userCredential == null)
			{
				// A new timeline without credentials cannot be saved; returning false keeps the
				// wizard on this page.
				return false;
			}
			else
			{
				result = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "Google Calendar");
				result.SourceAddress = "";
				result.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
				result.TimelineKey = uniqueUserLogin;
			}

			result.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Timelines_Google:GoogleCalendar"];
			result.UpdateInterval = TimeSpan.FromMinutes(1);

			var checkedCalendars = CalendarList.Where(c => c.IsChecked).ToArray();
			if (!checkedCalendars.Any())
			{
				// With no calendar checked, the error is shown with the status area and saving is
				// refused.
				Error = new ArgumentException("Timelines_Google:CalendarNoSelection");
				ConnectionStatusVisible = true;
				return false;
			}

			result.CalendarsToShow = checkedCalendars.Select(c => c.Id).ToArray();

			if (State.EditedTimeline == null)
				State.AddTimeline(result);
			else
				State.UpdateTimeline(result);
			return true;
		}
		
		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		=> null;

		public override bool IsLastPage => true;

		/// <summary>
		/// SaveTimeline sets bound properties and may show an error dialog, so it is marshalled
		/// onto the UI thread; its result decides whether the wizard finishes.
		/// </summary>
		public override async Task<bool> CanMoveToNextPage() => await Task.Factory.StartNew(() => System.Windows.Application.Current.Dispatcher.Invoke(() => SaveTimeline()));

		private async Task<bool> GetCredentialsAsync(System.Threading.CancellationToken cancellationToken)
		{
			// Kept in the field so SaveTimeline and ConnectionSuccessful can tell whether
			// authorization succeeded.
			userCredential = await googleCalendarService.GetCredentialsAsync(uniqueUserLogin, cancellationToken);
			return userCredential != null;
		}
	}
}
