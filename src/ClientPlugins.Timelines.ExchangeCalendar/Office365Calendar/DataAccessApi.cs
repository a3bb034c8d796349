using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>Reads calendars from Microsoft Graph with the signed-in user's bearer token.</summary>
    public class DataAccessApi
    {
        private static readonly HttpClient HttpClient = new HttpClient();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>Microsoft Graph's address; settable to point the plug-in at another server.</summary>
        public static string BaseAddress { get; set; } = "https://graph.microsoft.com/v1.0/";

        public async Task<Models.Office365Calendar[]> GetCalendars(string accessToken)
        {
            var page = await GetAsync<Page<Models.Office365Calendar>>(accessToken, BaseAddress + "me/calendars").ConfigureAwait(false);
            return page.Value;
        }

        /// <summary>The calendar's items in the range, recurring items expanded, following Graph's paging.</summary>
        public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime start, DateTime end)
        {
            var url = $"{BaseAddress}me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView"
                      + $"?startDateTime={Uri.EscapeDataString(new DateTimeOffset(start).ToString("o"))}&endDateTime={Uri.EscapeDataString(new DateTimeOffset(end).ToString("o"))}";
            while (url != null)
            {
                var page = await GetAsync<Page<CalendarItem>>(accessToken, url).ConfigureAwait(false);
                foreach (var item in page.Value)
                    yield return item;
                url = page.NextLink;
            }
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            return GetAsync<Office365TimeZone>(accessToken, BaseAddress + "me/mailboxSettings");
        }

        private static async Task<T> GetAsync<T>(string accessToken, string url)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false);
        }

        private class Page<T>
        {
            public T[] Value { get; set; }

            [JsonPropertyName("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }
}
