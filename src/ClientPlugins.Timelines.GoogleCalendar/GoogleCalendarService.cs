/*
 * Wraps Google Calendar API access for a timeline plug-in. Each public call gets an OAuth
 * credential keyed by the timeline key, builds a short-lived CalendarService from it, and hands
 * that service to GoogleApiService for the request itself. Tokens are kept in a FileDataStore
 * rooted at the key path, so later calls can reuse stored tokens. The calendar color table is
 * fetched once, on the first event query, and kept as shared state for later queries. Calendar
 * list entries become wizard list items with WPF brushes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using CalendarList = Google.Apis.Calendar.v3.Data.CalendarList;
using Color = System.Windows.Media.Color;

#pragma warning disable 1591

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        /// <summary>The Google Calendar API's address; settable to point the plug-in at another server.</summary>
        public static string BaseUri { get; set; } = "https://www.googleapis.com/calendar/v3/";

        /// <summary>
        /// Holds OAuth tokens on disk; the true argument makes keyPath a full folder path rather
        /// than one relative to the user's application data folder.
        /// </summary>
        readonly FileDataStore fileDataStore;
        readonly string clientSecret;
        readonly string clientId;
        /// <summary>
        /// Null until the first event query or an external assignment; setting it back to null
        /// through CalendarColors makes the next query fetch colors again.
        /// </summary>
        IDictionary<string, ColorDefinition> calendarColors;

        public IDictionary<string, ColorDefinition> CalendarColors
        {
            get { return calendarColors; }
            set { calendarColors = value; }
        }

        public GoogleCalendarService(string keyPath)
        {
            clientSecret = @"YOUR_CLIENT_SECRET";
            clientId = @"YOUR_CLIENT_ID.apps.googleusercontent.com";

            fileDataStore = new FileDataStore(keyPath, true);
        }

        /// <summary>
        /// The timeline key is passed as the OAuth user name, so each timeline gets its own stored
        /// token entry and its own authorization.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var clientSecrets = new ClientSecrets
                                    {
                                        ClientId = clientId,
                                        ClientSecret = clientSecret
                                    };
                var scopes = new[]
                             {
                                 CalendarService.Scope.CalendarReadonly
                             };

                // Requests only the read-only calendar scope; if no usable token is stored, the
                // broker runs the interactive authorization flow before returning.
                var credentials = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                                                                      clientSecrets: clientSecrets,
                                                                      scopes: scopes,
                                                                      user: timelineKey,
                                                                      taskCancellationToken: cancellationToken,
                                                                      dataStore: fileDataStore)
                                                                  .ConfigureAwait(false);
                return credentials;
            }
            catch (ArgumentException)
            {
                // Replaces the ArgumentException with a general Exception that carries only this
                // fixed message; the original exception is not attached.
                throw new Exception("Invalid Android client secret for Google Calendar.");
            }
        }

        /// <summary>
        /// Gets calendar event groups for the specified period and one or more calendars.
        /// </summary>
        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // On the first query this opens a separate service and authorizes twice, though the
            // second authorization can reuse the token the first one stored.
            if (calendarColors == null)
            {
                await FetchColorsAsync(timelineKey);
            }

            // The service is disposed only when the method ends, after the awaited events have
            // been returned.
            using var calendarService = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            return await GoogleApiService.GetCalendarEventsAsync(calendarService, from, to, calendarIds, calendarColors)
                                         .ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            using var calendarService = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            var calendarList = await GoogleApiService.GetCalendarListAsync(calendarService);

            // Every item starts unchecked, so the wizard decides which calendars are selected.
            return calendarList.Items.Select(ConvertApiCalendarToGoogleCalendarListItem).ToArray();
        }

        GoogleCalendarListItem ConvertApiCalendarToGoogleCalendarListItem(CalendarListEntry apiCalendar)
        {
            return new GoogleCalendarListItem
                   {
                       IsChecked = false,
                       Summary = apiCalendar.Summary,
                       Id = apiCalendar.Id,
                       Description = apiCalendar.Description,
                       BackgroundColor = new SolidColorBrush(
                           ToMediaColor(ColorHelper.ToArgb(apiCalendar.BackgroundColor)))
                   };
        }

        /// <summary>
        /// Splits a packed ARGB int into its bytes, for example 0xFF336699 gives A=255, R=0x33,
        /// G=0x66, B=0x99, and rebuilds it as a WPF color.
        /// </summary>
        private Color ToMediaColor(int argb)
        {
            var drawingColor = System.Drawing.Color.FromArgb(argb);
            return System.Windows.Media.Color.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);
        }

        private async Task FetchColorsAsync(string timelineKey)
        {
            using var calendarService = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            calendarColors = await GoogleApiService.GetColorsAsync(calendarService);
        }


        /// <summary>
        /// Passes CancellationToken.None, so authorization started from these paths cannot be
        /// cancelled. BaseUri is read each time, so changing it affects only services created
        /// afterwards.
        /// </summary>
        async Task<CalendarService> GetCalendarServiceAsync(string timelineKey)
        {
            var credentials = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            return new CalendarService(
                new BaseClientService.Initializer
                {
                    HttpClientInitializer = credentials,
                    BaseUri = BaseUri,
                    ApplicationName = "ManicTime client plugin"
                }
                );
        }
    }
}
