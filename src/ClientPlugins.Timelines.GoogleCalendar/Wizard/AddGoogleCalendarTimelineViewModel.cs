/*
 * Runs a one-page wizard step that adds or edits a Google Calendar timeline. When an existing
 * timeline loads, its calendars are fetched by its key and its saved selection is pre-checked. For
 * a new timeline, the user first runs the authorize command, which gets credentials under a
 * freshly generated key and then fetches the calendar list. Moving on calls the save logic on the
 * UI dispatcher, which builds or updates the timeline from the checked calendars and adds or
 * updates it in the shared wizard state.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
	readonly ITimelineFactory timelineFactory;

	readonly GoogleCalendarService googleCalendarService;

	/// <summary>
	/// Generated once per view model and used three ways: as the authorization key, as the key for
	/// fetching calendars, and as the TimelineKey of a new timeline.
	/// </summary>
	readonly string serviceKey = Guid.NewGuid().ToString();

	DelegateCommand authorizeCommand;
	string title;
	bool connectionVisible;
	Exception error;
	GoogleCalendarListItem[] calendarList;
	bool calendarListVisible;
	string connectionErrorHelpTopic;
	UserCredential? credentials;
	CancellationTokenSource? refreshCancelSource;

	public DelegateCommand AuthorizeCommand
	{
		get => authorizeCommand;
		private set => authorizeCommand = value;
	}

	public string Title
	{
		get => title;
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
		get => connectionVisible;
		set
		{
			if (connectionVisible == value)
				return;
			connectionVisible = value;
			OnPropertyChanged("ConnectionErrorVisible");
			OnPropertyChanged(nameof(ConnectionStatusVisible));
		}
	}

	public Exception Error
	{
		get => error;
		set
		{
			if (error == value)
				return;
			error = value;
			// The error is shown to the user as soon as it is set. Assigning the same exception
			// again does nothing.
			ViewHelper.ShowError(WindowHost, error);
			OnPropertyChanged("ErrorVisible");
		}
	}

	public GoogleCalendarListItem[] CalendarList
	{
		get => calendarList;
		set
		{
			if (calendarList == value)
				return;
			calendarList = value;
			OnPropertyChanged(nameof(CalendarList));
		}
	}

	public bool CalendarListVisible
	{
		get => calendarListVisible;
		set
		{
			if (calendarListVisible == value)
				return;
			calendarListVisible = value;
			OnPropertyChanged(nameof(CalendarListVisible));
		}
	}

	public string ConnectionErrorHelpTopic
	{
		get => connectionErrorHelpTopic;
		set
		{
			if (connectionErrorHelpTopic == value)
				return;
			connectionErrorHelpTopic = value;
			OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
		}
	}

	/// <summary>
	/// True when editing an existing timeline or once authorization has returned credentials, as
	/// long as no error is set. This property does not raise its own change notification; Authorize
	/// raises it after it finishes.
	/// </summary>
	public bool ConnectionSuccessful => (State.EditedTimeline != null || credentials != null) && Error == null;

	public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
	{
		this.timelineFactory = timelineFactory;
		this.googleCalendarService = googleCalendarService;
		Name = Translation.Current["Google Calendar"];
		Title = Translation.Current["Google Calendar"];
		HelpTopic = WebTopics.HelpAddGoogleTimeline;
		AuthorizeCommand = new DelegateCommand(Authorize);
		ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
	}


	public override async void OnViewLoaded(bool isReloaded)
	{
		base.OnViewLoaded(isReloaded);
		var isNewTimeline = State.EditedTimeline == null;
		// Calendars load here only for an existing timeline. A new timeline has nothing to fetch
		// until Authorize has run.
		if (!isNewTimeline)
		{
			var editedTimeline = State.EditedTimeline;
			Title = string.IsNullOrEmpty(editedTimeline.DisplayName) ? Translation.Current["Google Calendar"] : editedTimeline.DisplayName;
			try
			{
				await RefreshCalendarList();
			}
			catch (Exception exception)
			{
				Error = exception;
			}
		}
		// Authorization is offered only for new timelines.
		AuthorizeCommand.CanExecute = isNewTimeline;
	}

	/// <summary>
	/// Exceptions are handled here because an async void method has no caller that could catch
	/// them. The first phase gets credentials while a cancel button is shown. The second phase
	/// fetches calendars only if credentials were obtained. A cancellation is swallowed without
	/// setting Error and without clearing earlier credentials.
	/// </summary>
	async void Authorize()
	{
		try
		{
			IsRefreshing = true;
			refreshCancelSource = new CancellationTokenSource();
			ShowCancelButton = true;
			await AuthorizeInternal(refreshCancelSource.Token);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exception)
		{
			credentials = null;
			Error = exception;
		}
		finally
		{
			ShowCancelButton = false;
			IsRefreshing = false;
			// Once the source is cleared, OnCancel ignores cancel requests, so cancelling only
			// acts while authorization is running.
			refreshCancelSource = null;
		}
		try
		{
			if (credentials != null)
				await RefreshCalendarList();
		}
		catch (Exception exception)
		{
			Error = exception;
		}
		OnPropertyChanged(nameof(ConnectionSuccessful));
		ConnectionStatusVisible = true;
	}

	async Task RefreshCalendarList()
	{
		var editedTimeline = (GoogleCalendarTimeline?) State.EditedTimeline;
		if (editedTimeline == null)
			CalendarList = await googleCalendarService.GetCalendarList(serviceKey);
		else
		{
			CalendarList = await googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);
			// Calendars whose ids are in the saved selection get pre-checked. For example, saved
			// ids {a, c} against the list a, b, c checks a and c and leaves b unchecked.
			if (editedTimeline.CalendarsToShow != null)
				CalendarList.Each(cal =>
				{
					if (editedTimeline.CalendarsToShow.Contains(cal.Id))
						cal.IsChecked = true;
				});
		}
		CalendarListVisible = true;
	}

	async Task<bool> AuthorizeInternal(CancellationToken cancellationToken)
	{
		credentials = await googleCalendarService.GetCredentialsAsync(serviceKey, cancellationToken);
		return credentials != null;
	}

	/// <summary>
	/// Returns false to keep the wizard on this page. That happens for a new timeline without
	/// credentials, or when no calendar is checked.
	/// </summary>
	bool UpdateLogic()
	{
		ConnectionStatusVisible = false;
		GoogleCalendarTimeline timeline;
		if (State.EditedTimeline == null)
		{
			if (credentials == null)
				return false;
			timeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.SourceTypeName);
			timeline.TimelineKey = serviceKey;
			timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
			timeline.SourceAddress = "";
		}
		else
			timeline = (GoogleCalendarTimeline) State.EditedTimeline;
		timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Google Calendar"];
		timeline.UpdateInterval = TimeSpan.FromMinutes(5.0);
		// A list that was never loaded counts as empty, so it fails the check below.
		var items = CalendarList?.Where(cal => cal.IsChecked).ToArray() ?? [];
		if (!items.Any())
		{
			Error = new ArgumentException("at least one calendar for displaying");
			ConnectionStatusVisible = true;
			return false;
		}
		timeline.CalendarsToShow = items.Select(cal => cal.Id).ToArray();
		if (State.EditedTimeline == null)
			State.AddTimeline(timeline);
		else
			State.UpdateTimeline(timeline);
		return true;
	}

	bool UpdateLogicOnUiThread()
	{
		// Runs UpdateLogic synchronously on the UI thread because it changes bound properties and
		// the wizard state.
		return Application.Current.Dispatcher.Invoke(() => UpdateLogic());
	}

	public override WizardModel<TimelineEditorWizardState>? GetNextPage()
	{
		// A null next page together with IsLastPage makes this the only step.
		return null;
	}

	public override async Task<bool> CanMoveToNextPage()
	{
		// The work goes to a pool thread, which blocks on the dispatcher call until UpdateLogic
		// returns.
		return await Task.Factory.StartNew<bool>(UpdateLogicOnUiThread);
	}

	public override bool IsLastPage => true;

	protected override void OnCancel()
	{
		// Acts only while authorization is pending: it cancels the authorization, disposes the
		// source and asks to close with a Cancel result. Otherwise it does nothing.
		if (refreshCancelSource != null)
		{
			refreshCancelSource.Cancel();
			refreshCancelSource.Dispose();
			OnCloseRequested(MessageButtons.Cancel);
		}
	}
}
