/*
 * Gets Microsoft Graph tokens through an MSAL public client, either interactively or silently.
 * Each attempt ends by passing the token result and the serialized cache to the shared
 * Office365Credentials. RefreshTokenSilentlyAsync first copies the stored cache bytes into a
 * field. The before-access hook loads those bytes into MSAL, and the after-access hook writes
 * MSAL's cache back to the field whenever it changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "YOUR_CLIENT_ID";
        public const string ReplyUri = "http://localhost";

        // Note: As per https://docs.microsoft.com/en-us/graph/auth-v2-user#scopes-and-permissions
        // the user.read scope See https://docs.microsoft.com/en-us/graph/permissions-reference#user-permissions
        public static string[] GraphScopes = { "User.Read", "Calendars.ReadWrite", "Calendars.Read.Shared", "MailboxSettings.Read" };
    }

    public class Office365Authentication
    {
        private readonly Office365Credentials myGlobalCredentials;
        /// <summary>
        /// Shared by both token methods and both cache hooks; it holds the last MsalV3 bytes seen.
        /// </summary>
        private byte[] serializedTokenCache;
        const string MsalV3TokenCacheFormatVersion = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            myGlobalCredentials = globalCredentials;
        }

        /// <summary>
        /// Registers only the after-access hook, so the interactive sign-in does not load stored
        /// cache bytes. It accepts work or school accounts and personal accounts.
        /// </summary>
        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            var application = PublicClientApplicationBuilder
                .Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();
            // If the cache state does not change, the field keeps its earlier bytes, and those are
            // the bytes passed on.
            application.UserTokenCache.SetAfterAccess(TokenCacheNotificationAfterAccess);
            var result = await application
                .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync(cancellationToken);
            myGlobalCredentials.SetGlobalCredentials(result, serializedTokenCache, MsalV3TokenCacheFormatVersion);
        }

        /// <summary>
        /// When shouldAuthenticate is true, it goes straight to interactive sign-in. An
        /// MsalUiRequiredException also falls back to interactive sign-in. Any other error is
        /// logged and swallowed, which leaves the credentials unchanged.
        /// </summary>
        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                serializedTokenCache = myGlobalCredentials.SerializedTokenCache;
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                var application = PublicClientApplicationBuilder
                    .Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

                // Set before GetAccountsAsync so the stored cache is loaded first; without it, no
                // accounts would be found.
                application.UserTokenCache.SetBeforeAccess(TokenCacheNotificationBeforeAccess);
                var existingAccounts = await application.GetAccountsAsync().ConfigureAwait(false);

                application.UserTokenCache.SetAfterAccess(TokenCacheNotificationAfterAccess);
                // With no cached account, this gets null, and MSAL then asks for user interaction,
                // which leads to the catch block.
                var result = await application.AcquireTokenSilent(AuthenticationConstants.GraphScopes, existingAccounts.FirstOrDefault())
                    .ExecuteAsync();

                myGlobalCredentials.SetGlobalCredentials(result, serializedTokenCache, MsalV3TokenCacheFormatVersion);
            }
            catch (Exception e)
            {
                if (e is not MsalUiRequiredException)
                {
                    ApplicationLog.WriteError(e);
                    return;
                }

                // Errors from this fallback are not caught here and reach the caller.
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Tries the MsalV3 format first and then AdalV3. Each failure is logged, and if both fail,
        /// the cache stays empty.
        /// </summary>
        private void TokenCacheNotificationBeforeAccess(TokenCacheNotificationArgs args)
        {
            if (serializedTokenCache != null)
            {
                try
                {
                    args.TokenCache.DeserializeMsalV3(serializedTokenCache);
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);

                    try
                    {
                        args.TokenCache.DeserializeAdalV3(serializedTokenCache);
                    }
                    catch (Exception e)
                    {
                        ApplicationLog.WriteError(e);
                    }
                }
            }
        }

        /// <summary>
        /// Always serializes as MsalV3, which matches the format tag given to SetGlobalCredentials.
        /// </summary>
        private void TokenCacheNotificationAfterAccess(TokenCacheNotificationArgs args)
        {
            if (args.HasStateChanged)
            {
                serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
