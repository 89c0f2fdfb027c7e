/*
 * Holds the Office 365 access token, its expiry, the account email and a serialized token cache.
 * The values come from the constructor, from an MSAL authentication result, or from options saved
 * on a timeline.
 */
using System;
using System.Linq;

using Microsoft.Identity.Client;

#nullable enable

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; } = DateTimeOffset.MinValue;
        internal string? AccessToken { get; private set; } = default;
        internal string? Email { get; private set; } = default;
        internal byte[]? SerializedTokenCache { get; private set; } = default;
        internal string? SerializedTokenCacheFormat { get; private set; } = default;

        public Office365Credentials(DateTimeOffset validUntilUtc, string? accessToken, string? email, byte[]? serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            SerializedTokenCache = serializedTokenCache;
            AccessToken = accessToken;
            Email = email;
        }
        /// <summary>
        /// Leaves ValidUntilUtc at DateTimeOffset.MinValue and every other property null.
        /// </summary>
        public Office365Credentials()
        {
            
        }

        /// <summary>
        /// Converts the expiry to UTC, takes the email from the account's username and copies the
        /// token and the cache bytes with their format.
        /// </summary>
        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            AccessToken = authResult.AccessToken;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        /// <summary>
        /// Email is not touched here, so it keeps whatever value it had before.
        /// </summary>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // A date string that cannot be parsed falls back to MinValue, the earliest
                // possible expiry.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }

            AccessToken = timeline.AccessToken;
            // Each stored element is cast to a byte to rebuild the cache array.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(x => (byte)x).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
