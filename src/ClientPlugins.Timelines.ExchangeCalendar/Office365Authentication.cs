/*
 * Gets Microsoft Graph access tokens through MSAL and hands them, together with the serialized
 * token cache and its format label, to the shared credentials store. RefreshTokenSilentlyAsync
 * loads the stored cache bytes, lets MSAL read them through a before-access hook, and tries a
 * silent token request for the first cached account. It falls back to interactive sign-in when
 * MSAL says user interaction is needed. Both paths pass cache bytes through one field, which the
 * after-access hook overwrites whenever MSAL changes the cache.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System.Threading;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials _globalCredentials;
        /// <summary>
        /// Holds the cache bytes moving between the credentials store and MSAL; it is refreshed
        /// from the store at the start of each refresh.
        /// </summary>
        private byte[]? _serializedTokenCache;

        private const string _cacheFormatVersion = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this._globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            var app = PublicClientApplicationBuilder
                .Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // Captures the cache after the interactive login, so the following call stores the new
            // bytes instead of the old ones.
            app.UserTokenCache.SetAfterAccess(this.SaveTokenCacheToDb);

            var result = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync(cancellationToken);

            this._globalCredentials.SetGlobalCredentials(result, this._serializedTokenCache, _cacheFormatVersion);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // Loaded before branching so that the interactive fallback in the catch block also
                // starts from the stored bytes.
                this._serializedTokenCache = this._globalCredentials.SerializedTokenCache;

                if (shouldAuthenticate)
                {
                    await this.AuthenticateAsync(cancellationToken)
                      .ConfigureAwait(false);
                    return;
                }

                var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

                // Must be registered before GetAccountsAsync so that accounts are read from the
                // stored cache.
                app.UserTokenCache.SetBeforeAccess(this.LoadTokenCacheFromDb);

                var accounts = await app.GetAccountsAsync()
                    .ConfigureAwait(false);

                app.UserTokenCache.SetAfterAccess(this.SaveTokenCacheToDb);

                // With no cached account this passes null; MSAL then throws
                // MsalUiRequiredException, which leads to interactive sign-in.
                var result = await app.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                    .ExecuteAsync();

                this._globalCredentials.SetGlobalCredentials(result, this._serializedTokenCache, _cacheFormatVersion);
            }
            catch (MsalUiRequiredException)
            {
                await this.AuthenticateAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                // Errors other than a required UI prompt are logged and rethrown to the caller.
                throw;
            }
        }

        /// <summary>
        /// Tries the MSAL v3 layout first, then ADAL v3; if both fail, the errors are logged and
        /// MSAL continues with its cache as it was.
        /// </summary>
        private void LoadTokenCacheFromDb(TokenCacheNotificationArgs args)
        {
            if (this._serializedTokenCache != null)
            {
                try
                {
                    args.TokenCache.DeserializeMsalV3(this._serializedTokenCache, false);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(this._serializedTokenCache);
                    }
                    catch (Exception exAdalv3)
                    {
                        ApplicationLog.WriteError(exAdalv3);
                    }
                }
            }
        }

        private void SaveTokenCacheToDb(TokenCacheNotificationArgs args)
        {
            // Re-serializes only after a change, so a read-only access keeps the existing bytes.
            if (args.HasStateChanged)
            {
                this._serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
