/*
 * Fetches Office 365 calendars, their items and the mailbox time zone through the data access API,
 * always after making sure the shared credentials hold a token that is valid for at least ten more
 * minutes. Each public call refreshes the token first. When a timeline is passed and a refresh
 * happened, the new credentials are copied onto the timeline and the timeline is saved through the
 * messaging client. Items are streamed per selected calendar, and a timeline with no selection
 * falls back to the default calendars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        /// <summary>
        /// Read for the access token after each refresh; this class never assigns its values, so
        /// new tokens come from the authentication step.
        /// </summary>
        private readonly Office365Credentials _credentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly DataAccessApi _dataAccessApi;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
        {
            _credentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
            _dataAccessApi = dataAccessApi;
        }

        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline? timeline = null)
        {
            await RefreshAccessTokenAsync(timeline).ConfigureAwait(false);

            var storedCalendars = await _dataAccessApi.GetCalendars(_credentials.AccessToken!).ConfigureAwait(false);

            // A null timeline or an empty selection picks only the calendars flagged IsDefault.
            // Selected ids that match no stored calendar are skipped without error.
            var selectedCalendars = timeline?.SelectedCalendars == default || timeline.SelectedCalendars.IsNullOrEmpty()
                ? storedCalendars.Where(x => x.IsDefault).ToList()
                : storedCalendars.Where(x => timeline.SelectedCalendars.Contains(x.Id)).ToList();

            foreach (var calendar in selectedCalendars)
            {
                // All items of one calendar are collected before it is yielded, so the caller gets
                // each calendar with its complete item set.
                var items = await GetCalendarItemsAsync(calendar.Id, from, to).ToArrayAsync();

                yield return new CalendarWithItems(calendar, items);
            }

            // Reads the access token when enumeration starts, after the refresh at the top of the
            // enclosing method.
            async IAsyncEnumerable<CalendarItem> GetCalendarItemsAsync(string calendarId, DateTime start, DateTime end)
            {
                await foreach (var item in _dataAccessApi.GetCalendarItemsForCalendar(_credentials.AccessToken!, calendarId, start, end).ConfigureAwait(false))
                {
                    yield return item;
                }
            }
        }

        public async Task<Office365Calendar[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
        {
            await RefreshAccessTokenAsync(timeline).ConfigureAwait(false);

            var result = await _dataAccessApi.GetCalendars(_credentials.AccessToken!).ConfigureAwait(false);

            return result;
        }

        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            var calendars = await GetCalendars().ConfigureAwait(false);
            // Calendars without a color get the default calendar color. Every entry starts
            // unchecked. No timeline is passed, so a refresh here updates no timeline.
            var result = calendars.Select(x => new Office365CalendarViewModelItem
            {
                Id = x.Id,
                Name = x.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(x.Color.IsNullOrEmpty() ? Office365DefaultCalendarColor.Get() : x.Color.ToArgb())
            }).ToArray();

            return result;
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
        {
            await RefreshAccessTokenAsync(timeline).ConfigureAwait(false);

            var result = await _dataAccessApi.GetCalendarTimeZoneSetting(_credentials.AccessToken!).ConfigureAwait(false);

            return result;
        }

        private async Task RefreshAccessTokenAsync(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
        {
            // Refreshes when expiry falls within the next ten minutes, or has already passed. For
            // example, a token valid until 12:05 is refreshed at 11:58, because 12:08 is later
            // than 12:05.
            if (_credentials.ValidUntilUtc < DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(10)))
            {
                // Without a serialized token cache, a full authentication runs; otherwise the
                // silent refresh is tried.
                if (_credentials.SerializedTokenCache == null)
                {
                    await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
                }

                // The timeline is only touched when a refresh took place, so a still-valid token
                // leaves it unchanged.
                if (timeline != default)
                {
                    UpdateTimelineCredentials(timeline);
                }
            }
        }

        private void UpdateTimelineCredentials(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _credentials.AccessToken;
            timeline.ValidUntilUtc = _credentials.ValidUntilUtc.FormatIso8601();
            // Each element of the token cache is stored as an int.
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(x => (int)x).ToArray();
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;
            // Blocks until the save completes and keeps the returned timestamp on the timeline.
            timeline.Timestamp = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result.Timestamp;
        }
    }
}
