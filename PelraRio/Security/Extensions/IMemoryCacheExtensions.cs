/*
 * Stores and reads SessionDetails in an IMemoryCache under keys of the form "SessionDetails:{id}".
 * Each entry expires a fixed number of minutes after it is written. The IW8Session overload builds
 * SessionDetails from a session record and then stores it under its token.
 */
using Microsoft.Extensions.Caching.Memory;
using PelraRio.Classes.Security.Session;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System;

namespace PelraRio.Security.Extensions
{
    public static class IMemoryCacheExtensions
    {
        /// <summary>
        /// This is public and mutable, so a change affects only entries written afterwards. Expiry
        /// is absolute, so reads do not extend it.
        /// </summary>
        public static int DefaultExpireMin = 15;
        private const string SessionPrefix = "SessionDetails";

        public static SessionDetails GetSessionDetails(this IMemoryCache self, Guid sessionId)
        {
            return self.GetSessionDetails(sessionId.ToString());
        }

        public static SessionDetails GetSessionDetails(this IMemoryCache self, string sessionId)
        {
            SessionDetails session;
            // Both overloads share one key format. The Guid overload uses Guid.ToString(), the
            // lowercase hyphenated form, so a string id must match that text exactly to hit.
            if (self.TryGetValue($"{SessionPrefix}:{sessionId}", out session))
            {
                return session;
            }
            // A miss, including an entry that has already expired, returns null instead of
            // throwing.
            return null;
        }

        public static void SetSessionDetails(this IMemoryCache self, SessionDetails sessionDetails)
        {
            MemoryCacheEntryOptions cacheOptions = new MemoryCacheEntryOptions() { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(DefaultExpireMin) };
            // Setting an existing key replaces that entry and restarts its expiry.
            self.Set($"{SessionPrefix}:{sessionDetails.TokenDetails.Token}", sessionDetails, cacheOptions);
        }

        public static void SetSessionDetails(this IMemoryCache self, IW8Session session)
        {
            var sessionDetails = new SessionDetails()
            {
                TokenDetails = new RequestToken(session.Id, TokenType.Session),
                SessionAccountType = session.SessionAccountType,
                SessionType = session.SessionType,
                AccountId = session.SessionAccountId,
                Issued = session.Issued,
                Expires = session.Expires
            };
            self.SetSessionDetails(sessionDetails);
        }

    }
}
