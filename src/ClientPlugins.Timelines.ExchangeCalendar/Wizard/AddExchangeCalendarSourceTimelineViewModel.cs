/*
 * Wizard page that signs in to Office 365, lists the account's calendars and saves the checked
 * ones into a new or existing Exchange calendar timeline held in the shared wizard state. The Test
 * connection command, or loading the page to edit a timeline, runs ConnectToOffice365Async, which
 * refreshes the token and then fills CalendarList. Pressing Next goes through CanMoveToNextPage to
 * OnCanMove on the UI dispatcher, which cleans up the interval text and calls AddOffice365Calendar
 * to write the timeline. cancellationSource is shared between an in-flight connect and OnCancel.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	#region AddExchangeCalendarSourceTimelineViewModel

	public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory timelineFactory;
		private readonly Office365Authentication auth;
		private readonly Office365Credentials credentials;
		private readonly Office365CalendarService office365CalendarService;
		/// <summary>
		/// False unless an existing timeline is being edited; its negation is passed as the first
		/// argument of RefreshTokenSilentlyAsync.
		/// </summary>
		private bool allowInteractiveLogon;
		private DelegateCommand testConnectionCommand;
		private string updateInterval;
		private string title;
		private bool connectionStatusVisible;
		private bool isAuthSuccess;
		private Exception error;
		private bool noCalendarsSelectedMessageVisible;
		private string connectionErrorHelpTopic;
		private bool calendarListVisible;
		private Office365CalendarViewModelItem[] calendarList;
		/// <summary>
		/// Created for each connect attempt and set back to null when it ends, so a non-null value
		/// means a connect is running.
		/// </summary>
		private CancellationTokenSource cancellationSource;

		public DelegateCommand TestConnectionCommand
		{
			get { return testConnectionCommand; }
			set { testConnectionCommand = value; }
		}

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
				// Compares by reference, so assigning a different exception instance raises the
				// change even if its message is the same.
				if (ReferenceEquals(error, value))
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
				// Compares by reference only; checking or unchecking items in the array does not
				// raise a change for CalendarList.
				if (calendarList == value)
					return;
				calendarList = value;
				OnPropertyChanged(nameof(CalendarList));
			}
		}

		public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalendarService)
		{
			this.timelineFactory = timelineFactory;
			this.credentials = credentials;
			this.auth = authentication;
			this.office365CalendarService = office365CalendarService;

			Name = Translation.Current["Office365CalendarTimeline_AddReviewPage_AddNewCalendar"];
			Title = Translation.Current["Office365CalendarTimeline_AddReviewPage_AddNewCalendar"];
			// Seconds as text; "60" is also the fallback used when saving and when the text does
			// not parse.
			UpdateInterval = "60";
			HelpTopic = WebTopics.HelpAddExchangeTimeline;

			IsAuthSuccess = false;

			// Set to false after an automatic connect in edit mode; CanModify sets it back to true
			// when a connect fails.
			TestConnectionCommand = new DelegateCommand(ConnectToOffice365Async) { CanExecute = true };

			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			if (State.EditedTimeline != null)
			{
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Office365CalendarTimeline_Header_EditCalendar"] : State.EditedTimeline.DisplayName;

				// The edited timeline must be an ExchangeCalendarTimeline; any other type throws
				// InvalidCastException here.
				var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
				if (timeline.AccessToken != null)
				{
					// Runs before the connect below, so the stored token is in the shared
					// credentials before the refresh starts.
					this.credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
				}

				// Invariant culture keeps a dot as the decimal mark; 300 seconds becomes "300",
				// while 90.5 becomes "90.5", which OnCanMove's int.TryParse rejects and replaces
				// with "60".
				UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);

				allowInteractiveLogon = true;
				// Not awaited: control comes back at the first await inside, so the command is
				// disabled while the connect is still running.
				ConnectToOffice365Async();

				TestConnectionCommand.CanExecute = false;
			}
		}

		/// <summary>
		/// async void, so every failure must be handled in the catch below; nothing can be awaited
		/// or observed by the caller.
		/// </summary>
		private async void ConnectToOffice365Async()
		{
			try
			{
				Error = null;
				ConnectionStatusVisible = false;
				NoCalendarsSelectedMessageVisible = false;

				IsRefreshing = true;
				this.ShowCancelButton = true;
				this.cancellationSource = new CancellationTokenSource();
				// Passes the token so that OnCancel can stop the refresh; ConfigureAwait(false)
				// lets the remaining steps run off the UI thread.
				await this.auth.RefreshTokenSilentlyAsync(!this.allowInteractiveLogon, this.cancellationSource.Token).ConfigureAwait(false);
				await this.LoadCalendarsAsync().ConfigureAwait(false);

				IsAuthSuccess = true;
			}
			catch (Exception e)
			{
				Error = e;
				ConnectionStatusVisible = true;
				IsAuthSuccess = false;
				ApplicationLog.WriteError(e);
				CalendarListVisible = false;
				// CanModify is run on the UI thread through the dispatcher so Test connection is
				// enabled again after a failure.
				Application.Current.Dispatcher.Invoke<bool>(CanModify);
			}
			finally
			{
				ShowCancelButton = false;
				IsRefreshing = false;
				// Only cleared here; disposal happens in OnCancel.
				this.cancellationSource = null;
			}
		}

		private async Task LoadCalendarsAsync()
		{
			var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
			// Replaces the whole list on each connect; the only checks reapplied are the calendar
			// ids saved on the edited timeline.
			this.CalendarList = await this.office365CalendarService.GetCalendarViewModelItems();
			if (timeline != null && timeline.SelectedCalendars != null)
			{
				this.CalendarList.Each(e =>
					{
						if (timeline.SelectedCalendars.Contains(e.Id))
						{
							e.IsChecked = true;
						}
					});
			}

			this.CalendarListVisible = true;
		}

		private int GetColor()
		{
			if (State.EditedTimeline != null)
				return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;

			// New timelines get this fixed colour; edited ones keep their own.
			return ColorHelper.RgbValuesToColor(8, 29, 64);
		}

		private bool AddOffice365Calendar()
		{
			try
			{
				ExchangeCalendarTimeline timeline;
				if (State.EditedTimeline == null)
				{
					// The factory result is cast, so it must create an ExchangeCalendarTimeline
					// for these type names.
					timeline = (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName);
					timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
				}
				else
				{
					timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
				}

				timeline.DisplayName = string.IsNullOrEmpty(Title) == false ? Title : Translation.Current["Office365CalendarTimeline_Header_CalendarTimeline"];
				// Empty text gives 60 seconds; OnCanMove has already replaced non-numeric text, so
				// int.Parse gets a whole number.
				timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
				timeline.CredentialsEmail = null;
				timeline.CredentialsPassword = null;
				timeline.AccessToken = this.credentials.AccessToken;
				timeline.SerializedTokenCacheFormat = this.credentials.SerializedTokenCacheFormat;
				// The expiry is stored as an ISO 8601 string rather than a DateTime.
				timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(this.credentials.ValidUntilUtc);
				timeline.Color = GetColor();
				if (this.credentials.SerializedTokenCache != null)
				{
					// Each element of the cache is converted to an int.
					timeline.SerializedTokenCache = this.credentials.SerializedTokenCache.Select(a => (int)a).ToArray();
				}

				timeline.SourceAddress = "";

				// If no calendars were ever loaded, CalendarList is null and Where throws; the
				// catch below then records it in Error and returns false.
				var selectedCalendars = this.CalendarList.Where(a => a.IsChecked).ToArray();
				// The fields set above have already been written to an edited timeline, even when
				// this check then returns false.
				if (selectedCalendars.Any() == false)
				{
					ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["ViewMessage_NoCalendarsSelected_Message"], Translation.Current["ViewMessage_NoCalendarsSelected_Title"], MessageButtons.Ok);
					NoCalendarsSelectedMessageVisible = true;
					return false;
				}

				NoCalendarsSelectedMessageVisible = false;
				timeline.SelectedCalendars = selectedCalendars.Select(e => e.Id).ToArray();

				// The same EditedTimeline test as at the start decides between adding and
				// updating.
				if (State.EditedTimeline == null)
					State.AddTimeline(timeline);
				else
					State.UpdateTimeline(timeline);

				return true;
			}
			catch (Exception e)
			{
				IsAuthSuccess = false;
				Error = e;
				return false;
			}
		}

		public override Task<bool> CanMoveToNextPage()
		{
			// Starts on a worker thread, but OnCanMove does all its work back on the UI
			// dispatcher.
			return Task.Run<bool>(OnCanMove);
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			return null;
		}

		/// <summary>
		/// Single-page wizard: nothing follows, so GetNextPage returns null.
		/// </summary>
		public override bool IsLastPage => true;

		protected override void OnCancel()
		{
			// Does something only while a connect is running; otherwise this override neither
			// cancels nor asks to close.
			if (this.cancellationSource != null)
			{
				this.cancellationSource.Cancel();
				this.cancellationSource.Dispose();

				this.OnCloseRequested(MessageButtons.Cancel);
			}
		}

		private bool CanModify()
		{
			// The assignment expression yields the value it assigns, so this always returns true.
			return TestConnectionCommand.CanExecute = true;
		}

		private bool OnCanMove()
		{
			return Application.Current.Dispatcher.Invoke(delegate
			{
				int number;
				if (string.IsNullOrEmpty(UpdateInterval) || int.TryParse(UpdateInterval, out number) == false)
					UpdateInterval = "60";

				if (AddOffice365Calendar())
					return true;

				// With no calendars checked the flag is true, so the connection status stays
				// hidden; any other failure shows it.
				this.ConnectionStatusVisible = !this.NoCalendarsSelectedMessageVisible;

				return false;
			});
		}
	}

	#endregion

}
