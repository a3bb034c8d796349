/*
 * Drives a single-page wizard step where the user picks Outlook calendar folders, a display name,
 * an update interval in seconds and whether categories are used. It serves both a new calendar
 * timeline and one being edited, which the shared wizard State holds. OnViewLoaded lists the
 * folders through OutlookCalendarImporter and pre-checks them from the edited timeline. When the
 * user moves on, CanMoveToNextPage runs CheckConnection on the UI dispatcher. CheckConnection
 * copies the form into a timeline object, fetches one day of events as a test, and then adds or
 * updates that timeline in State. A failed fetch is stored in Error and keeps the wizard on this
 * page.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel :
        WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// timelineFactory creates a fresh timeline when State holds no edited one.
        /// timelineEntityFactory supplies the group and activity objects for the test import, and
        /// globalAppSettings gives the day start shift passed to it.
        /// </summary>
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Holds the interval in seconds as text for binding. CanMoveToNextPage resets it to "600"
        /// when it is empty or not an integer.
        /// </summary>
        private string updateInterval;
        private string title;
        /// <summary>
        /// Holds one entry per Outlook calendar folder, with an IsChecked flag bound to the view.
        /// It stays null until OnViewLoaded fills it.
        /// </summary>
        private List<OutlookCalendarModelItem> outlookCalendars;
        private bool connectionStatusVisible;
        private Exception error;
        private bool useCategories;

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

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get { return outlookCalendars; }
            set
            {
                if (outlookCalendars == value)
                    return;

                outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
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

        /// <summary>
        /// This property has no setter or change notification of its own, so OnViewLoaded raises
        /// its change after OutlookCalendars is filled.
        /// </summary>
        public bool MultipleCalendars =>
            OutlookCalendars != null && OutlookCalendars.Count > 1;

        public bool UseCategories
        {
            get { return useCategories; }
            set
            {
                if (useCategories == value)
                    return;
                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;

            Name = Translation.Current["ADD_OUTLOOK_CATEGORIES_TIMELINE"];
            Title = Translation.Current["ADD_OUTLOOK_CATEGORIES_TIMELINE"];
            // 600 seconds is the same ten-minute default that CheckConnection falls back to.
            UpdateInterval = "600";

            HelpTopic = WebTopics.HelpAddOutlookTimeline;

            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            try
            {
                // Any failure while reading the folders shows the error and closes the wizard as
                // cancelled, so the rest of this method only runs with a filled list.
                OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders()
                    .Select(calendarFolder => new OutlookCalendarModelItem { OutlookCalendarFolder = calendarFolder })
                    .ToList();
            }
            catch (Exception ex)
            {
                ViewHelper.ShowError(WindowHost, ex);
                OnCloseRequested(MessageButtons.Cancel);
                return;
            }

            // A lone calendar is pre-checked, because CheckConnection returns false for an empty
            // selection.
            if (OutlookCalendars.Count == 1)
                OutlookCalendars[0].IsChecked = true;

            if (State.EditedTimeline != null)
            {
                // Saved calendars are matched by folder Id, so a saved calendar whose folder is no
                // longer listed simply stays unselected.
                OutlookCalendars.Where(outlookCalendar =>
                    ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(obj =>
                        obj.OutlookCalendarId == outlookCalendar.OutlookCalendarFolder.Id))
                    .Each(uc => uc.IsChecked = true);

                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["LBL_OUTLOOK_CATEGORIES_TIMELINE"] : State.EditedTimeline.DisplayName;
                // TotalSeconds is a double, so a ten-minute interval becomes "600". A fractional
                // value would fail int.TryParse in CanMoveToNextPage and be reset to 600.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            OnPropertyChanged(nameof(MultipleCalendars));
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Task.Run returns a task at once, while the body is marshalled onto the UI dispatcher
            // thread, where the bound properties are read and set.
            return Task.Run(() =>
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                        UpdateInterval = "600";

                    if (CheckConnection())
                        return true;

                    // The connection status area is also shown when no calendar is checked, and in
                    // that case Error keeps its previous value.
                    ConnectionStatusVisible = true;
                    return false;
                }));
        }

        private bool CheckConnection()
        {
            try
            {
                // Each checked folder becomes an OutlookCalendar with its name, its Id, and a
                // color kept from the edited timeline where one exists.
                var selectedOutlookCalendars = OutlookCalendars
                    .Where(oc => oc.IsChecked)
                    .Select(oc => new OutlookCalendar
                    {
                        Name = oc.OutlookCalendarFolder.Name,
                        OutlookCalendarId = oc.OutlookCalendarFolder.Id,
                        Color = GetColorForOutlookCalendar(oc.OutlookCalendarFolder.Id)
                    })
                    .ToList();

                if (selectedOutlookCalendars.Count() == 0)
                    return false;

                // A new timeline is created and tagged with the plugin source type. When editing,
                // the existing object from State is changed in place, so its fields are
                // overwritten even if the test fetch below throws.
                OutlookCalendarTimeline outlookCalendarTimeline;
                if (State.EditedTimeline == null)
                {
                    outlookCalendarTimeline =
                        (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);

                    outlookCalendarTimeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                    outlookCalendarTimeline = (OutlookCalendarTimeline)State.EditedTimeline;

                outlookCalendarTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["LAB_OUTLOOK_CATEGORIES"];
                // Empty text falls back to 60 * 10 = 600 seconds. CanMoveToNextPage has already
                // replaced non-numeric text, so int.Parse only receives a value that int.TryParse
                // accepted.
                outlookCalendarTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 * 10 : int.Parse(UpdateInterval));
                outlookCalendarTimeline.OutlookCalendars = selectedOutlookCalendars;
                outlookCalendarTimeline.SourceAddress = "";
                outlookCalendarTimeline.UseCategories = UseCategories;

                // Fetches events from today's midnight to tomorrow's midnight, passing the
                // configured day start shift, and creates groups and activities tied to this
                // timeline. An exception here lands in the catch and blocks the page.
                OutlookCalendarImporter.GetEvents(selectedOutlookCalendars, UseCategories,
                    () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                    () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                    Clock.Now().Date,
                    Clock.Now().AddDays(1).Date,
                    (TimeSpan)globalAppSettings.GetSnapshot(null, false).GetDayStartShift());

                // This is only reached when the fetch did not throw, so State gains or updates the
                // timeline only for a configuration that could be read.
                if (State.EditedTimeline == null)
                    State.AddTimeline(outlookCalendarTimeline);
                else
                    State.UpdateTimeline(outlookCalendarTimeline);
            }
            catch (Exception ex)
            {
                // The view reads the exception through Error, and returning false keeps the wizard
                // on this page.
                Error = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// This page is also the last one, so the wizard finishes once CanMoveToNextPage returns
        /// true.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Returns the color already saved for this calendar id on the edited timeline, or a fixed
        /// default for new timelines and newly checked calendars. SingleOrDefault throws if the
        /// saved list holds the same Id twice, and CheckConnection would then catch that into
        /// Error.
        /// </summary>
        private int GetColorForOutlookCalendar(string id)
        {
            if (State.EditedTimeline != null)
            {
                var outlookCalendar = ((OutlookCalendarTimeline)State.EditedTimeline)
                    .OutlookCalendars.SingleOrDefault(oc => oc.OutlookCalendarId == id);

                if (outlookCalendar != null)
                    return outlookCalendar.Color;
            }

            return ColorHelper.RgbValuesToColor(253, 92, 2);
        }
    }
}
