using PelraRio.Classes.Security.Session;
using PelraRio.Security.Exceptions;
using PelraRio.Security.Extensions;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System.Data.SqlClient;

namespace PelraRio.Classes.Security.Session
{
    public class TelretiaSessions
    {
        private readonly iW8SettingsSecurityContext _iw8Ctx;

        private readonly IMemoryCache _cache;

        public TelretiaSessions(iW8SettingsSecurityContext ixdero, IMemoryCache memoryCache)
        {
            _iw8Ctx = ixdero;
            _cache = memoryCache;
        }

        /// <summary>
        /// Creates a new session
        /// </summary>
        /// <param name="sessionRequest"></param>
        /// <returns></returns>
        public async Task<Guid> CreateNewSessionAsync(CreateSession sessionRequest)
        {
            // remove any old sessions when creating a new session
            await RemoveExpiredSessionsAsync();
            // create the session aggressively 
            var session = new IW8Session()
            {
                Issued = DateTime.UtcNow,
                LastContact = DateTime.UtcNow,
                Expires = DateTime.UtcNow.AddHours(1),
                SessionType = sessionRequest.SessionType,
                SessionAccountType = sessionRequest.SessionAccountType,
                SessionAccountId = sessionRequest.AccountId
            };

            _iw8Ctx.IW8Sessions.Add(session);
            // save session and update cache
            await _iw8Ctx.SaveChangesAsync();
            _cache?.SetSessionDetails(session);

            return session.Id;
        }

        /// <summary>
        /// Get details about the session of a request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<SessionDetails> GetSessionAsync(HttpRequest request) 
        {
            var token = GetRequestToken(request);
            if (token.Type == TokenType.None) return null; //if no token

            //retrieve session data from cache
            var session = _cache?.GetSessionDetails(token.Token);
            if (session != null)
            {
                return session;
            } //else retrieve from database below

            // load session details
            try
            {
                if (token.Type == TokenType.API)
                {
                    var dbsession = await _iw8Ctx.IW8APITokens
                        .FindAsync(token.Token);
                    if (dbsession == null) 
                    {
                        return null;
                    }

                    session = new SessionDetails() 
                    {
                        TokenDetails = token,
                        SessionAccountType = AccountType.ixdeRo_API,
                        SessionType = SessionType.RESTClient,
                        AccountId = null,
                        Issued = dbsession.RecordCreated,
                        Expires = dbsession.Expires ?? DateTime.MaxValue,
                    };
                }
                else
                {
                    // else it is a session request and begins as such
                    var dbsession = await _iw8Ctx.IW8Sessions.FindAsync(token.Token);
                    if (dbsession == null)
                    {
                        return null;
                    }

                    session = new SessionDetails()
                    {
                        TokenDetails = token,
                        SessionAccountType = dbsession.SessionAccountType,
                        SessionType = dbsession.SessionType,
                        AccountId = dbsession.SessionAccountId,
                        Issued = dbsession.Issued,
                        Expires = dbsession.Expires,
                    };
                }

                // set details in cache
                _cache?.SetSessionDetails(session);

                return session;
            }
            catch (Exception)
            {
                throw new SessionInvalidException();
            }
        }

        /// <summary>
        /// Sets the expire value of the token
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="expire">The new expire time</param>
        /// <returns>true if last contact was updated correctly - false if not</returns>
        public async Task<bool> UpdateSessionExpireAsync(Guid sessionId, DateTime expire)
        {
            var updateValues = 1 == await _iw8Ctx.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE [ixdeRo_Sessions] SET [LastContact]={DateTime.UtcNow}, [Expires]={expire} WHERE [ID]={sessionId}");
            return updateValues;
        }

        /// <summary>
        /// Sets the last contact time of the API token
        /// </summary>
        /// <param name="token">The API token</param>
        /// <param name="contactTime">The time of last contact</param>
        /// <returns>true if last contact was updated correctly - false if not</returns>
        public async Task<bool> SetLastContactAsync(Guid token, DateTime contactTime)
        {
            return 1 == await _iw8Ctx.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE [ixdeRo_APITokens] SET [LastContact]={contactTime} WHERE [Id]={token}");
        }

        /// <summary>
        /// Pulls an authorization token off the request
        /// </summary>
        /// <param name="request">an http request</param>
        /// <returns>the authorization token</returns>
        private RequestToken GetRequestToken(HttpRequest request)
        {
            var authHeader = (string)request.Headers["Authorization"];
            // get session details from authHeader
            //Authorization header for powerbi is provided as "Bearer {Token}"
            if (!String.IsNullOrEmpty(authHeader) && authHeader.ToUpper().StartsWith("BEARER "))
            {
                var bearerSessionId = authHeader.Substring("Bearer ".Length).Trim();
                var sessionIdBearer = Guid.TryParse(bearerSessionId, out Guid id);
                if (sessionIdBearer)
                {
                    return new RequestToken(id, TokenType.Session);
                }
            }
            // if no bearer auth header, check for sessionid in a cookie
            else if (!String.IsNullOrEmpty(request.Cookies["session"]))
            {
                var sessionIdCookie = Guid.TryParse(request.Cookies["session"], out Guid id);
                if (sessionIdCookie)
                {
                    return new RequestToken(id, TokenType.Session);
                }
            }
            // else if empty check for api token
            else if (!String.IsNullOrEmpty((string)request.Headers["X-API-TOKEN"]))
            {
                if (Guid.TryParse((string)request.Headers["X-API-TOKEN"], out Guid apiToken))
                {
                    return new RequestToken(apiToken, TokenType.API);
                }
            }
            // normal session checks now exhausted, check for overriders
            // else if empty check for session token in query string
            else if (Guid.TryParse((string)request.Query.Where(opt => opt.Key.ToUpper() == "SESSION").FirstOrDefault().Value, out Guid querySession))
            {
                return new RequestToken(querySession, TokenType.Session);
            }

            return new RequestToken();
        }

        /// <summary>
        /// Remove expired sessions from the database
        /// To invalidate a session you can set expires to a time in the past and it will be removed at next session
        /// </summary>
        /// <returns>a task to remove old sessions</returns>
        private async Task RemoveExpiredSessionsAsync()
        {
            var removeExpiresOlderThan = DateTime.UtcNow.AddDays(-1);
            try
            {
                await _iw8Ctx.Database.ExecuteSqlInterpolatedAsync(
                    $"DELETE FROM [ixdeRo_Sessions] WHERE [Expires] < {removeExpiresOlderThan}");
            }
            catch { } // ignore exceptions if we can't check the expired sessions
        }
    }
}
