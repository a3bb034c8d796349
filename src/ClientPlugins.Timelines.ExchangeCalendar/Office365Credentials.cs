/*
 * Holds an Office 365 access token, its UTC expiry, the account email and a serialized token cache
 * with its format name. The values come from the four-value constructor, from an MSAL
 * AuthenticationResult, or from values stored on an ExchangeCalendarTimeline.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Email { get; private set; }
        internal byte[] SerializedTokenCache { get; private set; }
        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// SerializedTokenCacheFormat stays null on this path.
        /// </summary>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // ExpiresOn is converted to UTC so that the stored expiry does not depend on the local
            // offset.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            SerializedTokenCache = serializedTokenCache;
            Email = authResult.Account.Username;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // A stored expiry that fails to parse gives MinValue, the earliest possible time,
                // rather than throwing a FormatException.
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                ValidUntilUtc = DateTimeOffset.MinValue;
            }

            AccessToken = timeline.AccessToken;
            // Each stored element is cast to byte to rebuild the cache array.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
