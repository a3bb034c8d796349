/*
 * Holds the application id, redirect address and Microsoft Graph permission scopes used by both
 * the interactive and the silent sign-in paths.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "00000000-0000-0000-0000-000000000000";
        public const string ReplyUri = "http://localhost";
        public static string[] GraphScopes = ["User.Read", "Mail.Read", "Calendars.Read", "Calendars.Read.Shared"];
    }
}
