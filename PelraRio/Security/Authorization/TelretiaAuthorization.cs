using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using PelraRio.Classes.Security.Session;
using PelraRio.Common.Extensions;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security.Exceptions;
using PelraRio.Security.ixdeRo;
using PelraRio.Security.Models;
using PelraRio.Security.WeighingSystem;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Extensions;

namespace PelraRio.Security.Authorization
{
    /// <summary>
    /// Each instance holds one settings-security context and one session store built on it.
    /// Entities loaded with tracking in one method stay tracked on that context, so a later
    /// SaveChangesAsync in any method can persist them.
    /// </summary>
    public class TelretiaAuthorization
    {
        private readonly iW8SettingsSecurityContext _iw8Ctx;
        private readonly TelretiaSessions _telretiaSessions;

        private readonly List<KeyValuePair<string, string[]>> _webHeaders;

        public TelretiaAuthorization(iW8SettingsSecurityContext iw8Ctx, IMemoryCache? memoryCache = null)
        {
            _iw8Ctx = iw8Ctx;
            // The session store gets the same context instance and the optional cache, so both
            // classes work against one connection and change tracker.
            _telretiaSessions = new TelretiaSessions(iw8Ctx, memoryCache);

            _webHeaders = new List<KeyValuePair<string, string[]>>()
            {
                new KeyValuePair<string, string[]>("Sec-Fetch-Site", new[] { "cross-site", "same-site" }),
                new KeyValuePair<string, string[]>("Sec-Fetch-Mode", new[] { "cors" }),
            };
        }

        #region "Static

        private static string[] _iw8Origins = new[]
        {
            "https://portal.vendor.example",
        };

        /// <summary>
        /// Hosts tried in turn when checking the X-WEB-SESSION and X-WEB-AUTH hashes; a header is
        /// accepted if it equals the hash built for any one of them.
        /// </summary>
        private static string[] _webDomains = new[]
        {
            "portal.vendor.example",
            "reporting.vendor.example",
            "localhost:4200",
        };

        /// <summary>
        /// Origin header values that mark a request as coming from the mobile app; Array.IndexOf
        /// compares them exactly, scheme and letter case included.
        /// </summary>
        private static string[] _mw8Origins = new[]
        {
            "https://mobile.vendor.example"
        };

        #endregion

        #region "Session Management"

        /// <summary>
        /// Blocks on the asynchronous lookup and returns whatever the store finds, null included,
        /// without any expiry or client-type check.
        /// </summary>
        public SessionDetails? GetSessionDetails(HttpRequest request)
        {
            return this._telretiaSessions.GetSessionAsync(request).Result;
        }

        /// <summary>
        /// Works out what kind of client sent a request, so ValidateSession can compare it with the
        /// type stored on the session. A web client proves itself with X-WEB-SESSION: the MD5 hex
        /// of an ASCII string built from a web domain, the current UTC date and the session id.
        /// Failing that, a listed mobile Origin gives MobileApp, and any other request is
        /// RESTClient. With three domains, at most three hashes are computed, and the loop stops at
        /// the first match.
        /// </summary>
        private SessionType GetRequestSessionType(HttpRequest request, Guid sessionId)
        {
            string? webSessionHeader = request.Headers["X-WEB-SESSION"];

            if (!string.IsNullOrEmpty(webSessionHeader))
            {
                using (MD5 hasher = MD5.Create())
                {
                    foreach (string domain in _webDomains)
                    {
                        var encoder = Encoding.ASCII;

                        // The date part uses the yyyyMMdd format and changes at UTC midnight. A
                        // header computed before midnight stops matching after it, and the request
                        // then falls through to the Origin check.
                        byte[] hex = encoder.GetBytes($"domain:{domain};date:{DateTime.UtcNow.ToString("yyyyMMdd")};token:{sessionId};");

                        // Plain string equality, so the header must match the ToHex output
                        // character for character, including letter case.
                        if (webSessionHeader == hasher.ComputeHash(hex).ToHex())
                        {
                            return SessionType.Web;
                        }
                    }
                }
            }

            // Origin is only read when no web hash matched, so a request carrying a valid web hash
            // counts as Web even from a mobile origin.
            string? origin = request.Headers["Origin"];
            if (Array.IndexOf(_mw8Origins, origin) > -1)
            {
                return SessionType.MobileApp;
            }

            return SessionType.RESTClient;
        }

        /// <summary>
        /// Makes the same classification as GetRequestSessionType, but at sign-in, before a session
        /// id exists. The X-WEB-AUTH hash is built from the submitted password instead, and its
        /// fields come in a different order from the session hash.
        /// </summary>
        private SessionType GetNewSessionType(HttpRequest request, string userPassword)
        {
            string? webAuthHeader = request.Headers["X-WEB-AUTH"];

            if (!string.IsNullOrEmpty(webAuthHeader))
            {
                using (MD5 hasher = MD5.Create())
                {
                    foreach (string domain in _webDomains)
                    {
                        var encoder = Encoding.ASCII;

                        // Encoding.ASCII turns characters outside ASCII into '?', so two passwords
                        // that differ only in such characters give the same hash.
                        byte[] hex = encoder.GetBytes($"password:{userPassword};date:{DateTime.UtcNow.ToString("yyyyMMdd")};domain:{domain};");

                        if (webAuthHeader == hasher.ComputeHash(hex).ToHex())
                        {
                            return SessionType.Web;
                        }
                    }
                }
            }

            string? origin = request.Headers["Origin"];
            if (Array.IndexOf(_mw8Origins, origin) > -1)
            {
                return SessionType.MobileApp;
            }

            return SessionType.RESTClient;
        }

        /// <summary>
        /// Used when a request carries neither a session nor an application token: the caller
        /// identifies itself as an application by company id, location reference number and license
        /// key headers. It either returns an Application result limited to that one location or
        /// throws SessionInvalidException, so it never returns null.
        /// </summary>
        private AuthResult? AuthorizeApplication(HttpRequest request)
        {
            AuthResult? result = null;

            // A missing header reads as an empty value here, so an absent header and a blank one
            // both fail.
            if (string.IsNullOrEmpty(request.Headers["X-COMPANY-ID"]) || string.IsNullOrEmpty(request.Headers["X-LOCATION-REFNO"]) || string.IsNullOrEmpty(request.Headers["X-LICENSE"]))
            {
                throw new SessionInvalidException();
            }

            int companyID = 0;
            int locationRef = 0;

            string licenseKey = request.Headers["X-LICENSE"];

            // Both values must parse as int. For example, "12" passes, but "12a" or a number
            // beyond the int range throws.
            if (!int.TryParse(request.Headers["X-COMPANY-ID"], out companyID) || !int.TryParse(request.Headers["X-LOCATION-REFNO"], out locationRef))
            {
                throw new SessionInvalidException();
            }

            // The reference number is matched together with the company id, not on its own, and
            // soft-deleted locations are skipped.
            var location = _iw8Ctx.IW8Locations.FirstOrDefault(location => location.CompanyId == companyID && location.RefNo == locationRef && location.RecordDeleted == false);

            if (location == null)
            {
                throw new SessionInvalidException();
            }

            // The license is checked in the location's own weighing-system database, which is
            // opened for this call and disposed afterwards. The key must equal the stored
            // DBLicense setting exactly.
            using (WeighingSystemContext wsCtx = ContextBuilder.CreateW8Context(location, true))
            {
                if (wsCtx.AppSettings.Any(appSetting => appSetting.Name == "DBLicense" && appSetting.Value == licenseKey))
                {
                    // Account is null for application callers, so code that reads
                    // AuthedAccount.Account must allow for that case.
                    result = new AuthResult()
                    {
                        AuthedAccount = new AuthedAccount()
                        {
                            Account = null,
                            AccountType = AccountType.Application,
                            Locations = new List<IW8Locations>() { location }
                        },
                        LocationPermissions = new List<AccountLocationPermission>()
                        {
                            new AccountLocationPermission()
                            {
                                IW8LocationId = location.Id,
                                RoleTemplate = string.Empty
                            }
                        }
                    };
                }
                else
                {
                    throw new SessionInvalidException();
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves who is calling. The session and the application token are both read first; with
        /// neither, the header-based application check decides. A session that fails validation
        /// throws SessionInvalidException. A token that fails validation is simply not attached, so
        /// a request carrying only a bad token yields null, which AuthorizeAsync turns into
        /// SessionInvalidException.
        /// </summary>
        private async Task<AuthResult?> AuthenticateRequestAsync(HttpRequest request, bool validateSessionType = true)
        {
            AuthResult? authResult = null;

            var session = await _telretiaSessions.GetSessionAsync(request);
            var applicationToken = GetApplicationToken(request);

            if (session == null && applicationToken == null)
            {
                return AuthorizeApplication(request);
            }

            if (session != null)
            {
                //Check to see if the session is valid
                if (ValidateSession(session, request, validateSessionType) == AuthValidationResult.Valid)
                {
                    // Non-API sessions slide: each valid request moves their expiry to one hour
                    // from now. API-token sessions keep their expiry and only record the contact
                    // time.
                    if (session.TokenDetails.Type != TokenType.API)
                    {
                        await this._telretiaSessions.UpdateSessionExpireAsync(session.TokenDetails.Token, DateTime.UtcNow.AddHours(1));
                    }
                    else
                    {
                        await this._telretiaSessions.SetLastContactAsync(session.TokenDetails.Token, DateTime.UtcNow);
                    }
                }
                else
                {
                    throw new SessionInvalidException();
                }

                // Built after the expiry update but from the session details read before it, so
                // SessionExp in the result holds the expiry from before this request.
                authResult = await BuildSessionAuthResultAsync(session);
            }

            // When both a session and a valid token are present, the token is added to the
            // session's result. With only a token, a bare AuthResult carrying the token is
            // created.
            if (applicationToken != null && ValidateApplicationToken(applicationToken) == AuthValidationResult.Valid)
            {
                if (authResult == null)
                {
                    authResult = new AuthResult(this._iw8Ctx);
                }

                authResult.ApplicationToken = applicationToken;
            }

            return authResult;
        }

        /// <summary>
        /// Maps the session's account type to an AuthResult. ixdeRo users and drivers are loaded
        /// untracked with their locations and companies; API tokens are loaded through their
        /// token-location rows. Each location row becomes a permission entry that pairs the
        /// location id with its stored permissions. Any other account type gets a result holding
        /// only the session fields.
        /// </summary>
        private async Task<AuthResult> BuildSessionAuthResultAsync(SessionDetails session)
        {
            switch (session.SessionAccountType)
            {
                case AccountType.ixdeRo:
                    // The account id stored in the session must still match a user; a null result
                    // here would throw on the property reads below.
                    var iw8Account = await this._iw8Ctx.IW8Users.AsNoTracking()
                        .Include(user => user.UserSettings).Include(user => user.Locations)
                        .ThenInclude(userLoc => userLoc.Location.Company).FirstOrDefaultAsync(user => user.Id == session.AccountId);

                    AuthResult returnResult = new AuthResult(_iw8Ctx)
                    {
                        LocationPermissions = iw8Account.Locations.Select(userLocation => new AccountLocationPermission
                        {
                            IW8LocationId = userLocation.LocationId,
                            RoleTemplate = userLocation.AccountPermissions
                        }).ToList(),
                        AuthedAccount = new AuthedAccount()
                        {
                            Account = iw8Account,
                            AccountType = AccountType.ixdeRo,
                            Locations = iw8Account.Locations.Select(userLoc => userLoc.Location).ToList(),
                        },
                        AccountTemplate = new AccountTemplate()
                        {
                            Id = iw8Account.Id,
                            Name = iw8Account.FirstName + " " + iw8Account.LastName,
                            Email = iw8Account.Email,
                            RefNo = iw8Account.RefNo,
                            RegNo = string.Empty,
                            AccountType = AccountType.ixdeRo,
                            UserSettings = iw8Account.UserSettings?.FirstOrDefault(),
                            IW8AccountRole = iw8Account.IW8Permissions
                        },
                        SessionExp = session.Expires,
                        SessionKey = session.TokenDetails.Token.ToString(),
                        SessionType = session.SessionType,
                    };

                    return returnResult;
                case AccountType.Driver:
                    var driverAccount = await this._iw8Ctx.IW8Drivers.AsNoTracking()
                        .Include(user => user.Locations).ThenInclude(driverLoc => driverLoc.Location.Company)
                        .FirstOrDefaultAsync(user => user.Id == session.AccountId);

                    int driverRefNo = 0;
                    // Driver RefNo is held as text. When it is not a valid integer, TryParse
                    // leaves 0, so for example "D12" gives RefNo 0.
                    int.TryParse(driverAccount.RefNo, out driverRefNo);

                    AuthResult returnAuthResult = new AuthResult(_iw8Ctx)
                    {
                        LocationPermissions = driverAccount.Locations.Select(userLocation => new AccountLocationPermission
                        {
                            IW8LocationId = userLocation.LocationId,
                            RoleTemplate = userLocation.AccountPermissions
                        }).ToList(),
                        AuthedAccount = new AuthedAccount()
                        {
                            Account = driverAccount,
                            AccountType = AccountType.Driver,
                            Locations = driverAccount.Locations.Select(userLoc => userLoc.Location).ToList()
                        },
                        AccountTemplate = new AccountTemplate()
                        {
                            Id = driverAccount.Id,
                            Name = driverAccount.Name ?? "",
                            Email = driverAccount.Email,
                            RefNo = driverRefNo,
                            RegNo = string.Empty,
                            AccountType = AccountType.ixdeRo,
                            UserSettings = null
                        },
                        SessionExp = session.Expires,
                        SessionKey = session.TokenDetails.Token.ToString(),
                        SessionType = session.SessionType,
                    };

                    return returnAuthResult;
                case AccountType.APIToken:
                    // Loads every token-location row for this session's token. The token details
                    // and name are read from the first row, so the token needs at least one
                    // location row for those reads to succeed.
                    var tokenLocations = _iw8Ctx.IW8APITokenLocations.AsNoTracking()
                        .Include(tokenLocation => tokenLocation.Location)
                        .Include(tokenLocation => tokenLocation.TokenDetails).Where(tokenLocation => tokenLocation.Token == session.TokenDetails.Token).ToList();

                    AuthResult returnTokenAuthResult = new AuthResult(_iw8Ctx)
                    {
                        LocationPermissions = tokenLocations.Select(tokenLocation => new AccountLocationPermission
                        {
                            IW8LocationId = tokenLocation.IW8LocationID,
                            RoleTemplate = tokenLocation.AccountPermissions
                        }).ToList(),
                        AuthedAccount = new AuthedAccount()
                        {
                            Account = tokenLocations.FirstOrDefault().TokenDetails,
                            AccountType = AccountType.APIToken,
                            Locations = tokenLocations.Select(loc => loc.Location).ToList(),
                        },
                        AccountTemplate = new AccountTemplate()
                        {
                            Id = -1,
                            Name = tokenLocations.FirstOrDefault().TokenDetails.Name!,
                            Email = string.Empty,
                            RefNo = null,
                            RegNo = string.Empty,
                            AccountType = AccountType.APIToken,
                            UserSettings = null
                        },
                        SessionExp = session.Expires,
                        SessionKey = session.TokenDetails.Token.ToString(),
                        SessionType = session.SessionType,
                    };

                    return returnTokenAuthResult;
            }

            // Reached only for account types with no case above: the result has no account,
            // locations or permissions.
            return new AuthResult(_iw8Ctx)
            {
                SessionExp = session.Expires,
                SessionKey = session.TokenDetails.Token.ToString(),
                SessionType = session.SessionType,
            };
        }

        /// <summary>
        /// Expiry is checked before client type, so a session that is both expired and mismatched
        /// reports Expired. Passing validateSessionType as false skips the client-type check, so
        /// for example a Web session can then be used from a REST client.
        /// </summary>
        public AuthValidationResult ValidateSession(SessionDetails session, HttpRequest request, bool validateSessionType)
        {
            //Check to see if the session has expired
            if (session.Expires < DateTime.Now)
            {
                return AuthValidationResult.Expired;
            }
            else if (validateSessionType && session.SessionType != GetRequestSessionType(request, session.TokenDetails.Token))
            {
                return AuthValidationResult.RequestTypeMismatch;
            }

            return AuthValidationResult.Valid;
        }

        /// <summary>
        /// Finds the token's location by company plus reference number, or by company plus location
        /// id when no reference number is given. If the token has neither, location stays null and
        /// TokenInvalid_Location is returned.
        /// </summary>
        public AuthValidationResult ValidateApplicationToken(ApplicationToken token)
        {
            IW8Locations? location = null;
            //Validate the token
            //Read the company/location from the token and check if the Password matches that location
            if (token.IW8LocationRefNo != null)
            {
                location = _iw8Ctx.IW8Locations.AsNoTracking().FirstOrDefault(location => location.CompanyId == token.IW8CompanyId && location.RefNo == token.IW8LocationRefNo && location.RecordDeleted == false);
            }
            else if (token.IW8LocationId != null)
            {
                location = _iw8Ctx.IW8Locations.AsNoTracking().FirstOrDefault(location => location.CompanyId == token.IW8CompanyId && location.Id == token.IW8LocationId && location.RecordDeleted == false);
            }

            if (location == null)
            {
                return AuthValidationResult.TokenInvalid_Location;
            }

            using (WeighingSystemContext wsCtx = ContextBuilder.CreateW8Context(location, true))
            {
                // Same license rule as in AuthorizeApplication. Here a mismatch returns a result
                // code instead of throwing.
                if (wsCtx.AppSettings.Any(appSetting => appSetting.Name == "DBLicense" && appSetting.Value == token.License))
                {
                    //Assign the application token it's location
                    token.IW8LocationId ??= location.Id;
                    token.IW8Location = location;

                    return AuthValidationResult.Valid;
                }
                else
                {
                    return AuthValidationResult.TokenInvalid_LicenseKey;
                }
            }
        }

        /// <summary>
        /// The X-APPLICATION-TOKEN header is decrypted with W8Security and read as JSON. Any
        /// exception during decryption or parsing is caught and gives null, the same as a missing
        /// header, so callers cannot tell a malformed token from an absent one.
        /// </summary>
        public ApplicationToken? GetApplicationToken(HttpRequest request)
        {
            string? tokenHeader = request.Headers["X-APPLICATION-TOKEN"];

            if (string.IsNullOrEmpty(tokenHeader))
            {
                return null;
            }

            try
            {
                W8Security sec = new W8Security();

                //Decrypt and unmarshal the application token
                var decryptedToken = sec.Decrypt(tokenHeader);
                var result = JsonConvert.DeserializeObject<ApplicationToken>(decryptedToken);

                return result;
            }
            catch { }

            return null;
        }

        public AuthResult? Authorize(HttpRequest request, int? locationId = null, bool validateSessionType = true)
        {
            // Blocks on the asynchronous version; exceptions thrown there reach the caller wrapped
            // in an AggregateException by Task.Result.
            return this.AuthorizeAsync(request, locationId, validateSessionType).Result;
        }

        /// <summary>
        /// Authenticates first, then, only if a location id is given, checks access to it. A null
        /// authentication result throws, and a result that carries an ErrorCode is returned as is,
        /// before any location check.
        /// </summary>
        public async Task<AuthResult?> AuthorizeAsync(HttpRequest request, int? locationId = null, bool validateSessionType = true)
        {
            var authResult = await AuthenticateRequestAsync(request, validateSessionType);

            if (authResult == null)
            {
                throw new SessionInvalidException();
            }

            if (authResult.ErrorCode != null)
            {
                return authResult;
            }

            if (locationId != null)
            {
                //If the authed account is an ixdeRo user validate the locationId exists, otherwise validate the session has the location specified
                if (authResult.IsTelretiaEmployee)
                {
                    // The query returns 1 when a row with that id exists; any other value throws a
                    // plain Exception naming the id.
                    if (await _iw8Ctx.Database.ExecuteScalarAsync<int>($"SELECT CASE WHEN EXISTS (SELECT 1 FROM [ixdeRo_Locations] WHERE [Id] = {locationId}) THEN 1 ELSE 0 END") != 1)
                    {
                        throw new Exception($"Yard or Location {locationId} does not exist");
                    }
                }
                else
                {
                    if (!authResult.IW8Locations.Any(loc => loc.Id == locationId))
                    {
                        throw new InsufficientPermissionsException("Session does not have access to the requested location");
                    }
                }
            }

            return authResult;
        }

        public AuthResult? Authorize(HttpRequest request, int? locationId, Type table, AuthTablePermissions requestedPerms)
        {
            // Blocks on the asynchronous overload, with the same exception wrapping as the other
            // synchronous Authorize.
            return AuthorizeAsync(request, locationId, table, requestedPerms).Result;
        }

        /// <summary>
        /// Runs the location check first, with client-type validation on. It then requires the
        /// stored permission bits for the table at that location to share at least one bit with the
        /// requested flags. For example, stored 0b0101 and requested 0b0010 give 0 and throw, while
        /// requested 0b0011 gives 0b0001 and passes, so a combined request needs only one of its
        /// flags.
        /// </summary>
        public async Task<AuthResult?> AuthorizeAsync(HttpRequest request, int? locationId, Type table, AuthTablePermissions requestedPerms)
        {
            var authResult = await AuthorizeAsync(request, locationId);

            // AuthorizeAsync throws instead of returning null, so authResult is always set when
            // this line runs.
            if (authResult.ErrorCode != null)
            {
                return authResult;
            }

            //Validate the authResult location permissions
            if ((authResult.GetTablePermissions(table.Name, locationId).Permissions & (int)requestedPerms) == 0)
            {
                throw new InsufficientPermissionsException($"User does not have {requestedPerms} permissions for table {table.Name}");
            }
            
            return authResult;
        }

        /// <summary>
        /// Signs in by email and password. ixdeRo users are tried first unless another account type
        /// is required. Drivers are tried when Driver is required, or when no type is required and
        /// no user matched. Any other required type matches nobody and ends in
        /// SessionInvalidException. The new session is registered with the store, and the returned
        /// result carries its id.
        /// </summary>
        public async Task<AuthResult> CreateNewSessionAsync(Credentials credentials, HttpRequest request, SessionType? sessionTypeOverride = null, AccountType? requireAccountType = null)
        {
            TelretiaEncrypter encrypter = new TelretiaEncrypter();

            IW8Users? iW8User = null;
            IW8Drivers? driver = null;

            // A null password is turned into an empty string, so the encryption, the comparisons
            // and the web-auth hash below always receive a string.
            if (credentials.Password == null)
            {
                credentials.Password = string.Empty;
            }

            if (requireAccountType == null || requireAccountType == AccountType.ixdeRo)
            {
                string pwEncrypted = encrypter.Encrypt(credentials.Password);

                // Email is matched without regard to case by upper-casing both sides, and the
                // stored password must equal the encrypted form of the one submitted.
                iW8User = await this._iw8Ctx.IW8Users.Include(usr => usr.UserSettings).Include(usr => usr.Locations)
                    .ThenInclude(userLocation => userLocation.Location.Company).FirstOrDefaultAsync(opt => opt.Email.ToUpper() == credentials.Username.ToUpper()
                    && opt.Password == pwEncrypted && opt.RecordDeleted == false);

                //Try fall back to plain old text pasword check for backwards compatability purpouses
                if (iW8User == null)
                {
                    // If no user matched the encrypted password, a stored plain-text password is
                    // accepted instead. On a match it is replaced with its encrypted form and
                    // saved, so later sign-ins succeed on the first query.
                    iW8User = await this._iw8Ctx.IW8Users.Include(usr => usr.UserSettings).Include(usr => usr.Locations).ThenInclude(opt => opt.Location)
                        .Include(opt => opt.Companies).ThenInclude(opt => opt.Company).FirstOrDefaultAsync(opt => opt.Email.ToUpper() == credentials.Username.ToUpper()
                    && opt.Password == credentials.Password && opt.RecordDeleted == false);

                    if (iW8User != null)
                    {
                        iW8User.Password = new TelretiaEncrypter().Encrypt(credentials.Password);
                        // The user was loaded with tracking, which is what lets this save write
                        // the new password.
                        await _iw8Ctx.SaveChangesAsync();
                    }
                }
            }

            // With Driver required, the user lookup above was skipped and only drivers are
            // searched. With no type required, drivers are searched only after the user lookup
            // failed.
            if (requireAccountType == AccountType.Driver || (requireAccountType == null && iW8User == null))
            {
                var driversQuery = this._iw8Ctx.IW8Drivers.Include(opt => opt.Locations)
                    .ThenInclude(opt => opt.Location).ThenInclude(opt => opt.Company).Where(opt => opt.Email.ToUpper() == credentials.Username.ToUpper());

                if (!string.IsNullOrEmpty(credentials.Password))
                {
                    driversQuery = driversQuery.Where(opt => opt.Password == credentials.Password);
                }

                driver = driversQuery.FirstOrDefault();
            }

            if (iW8User == null && driver == null)
            {
                throw new SessionInvalidException("Invalid Credentials");
            }

            // An override wins. Otherwise the client type comes from the X-WEB-AUTH hash over the
            // submitted, possibly empty, password.
            SessionType sessionType = sessionTypeOverride ?? GetNewSessionType(request, credentials.Password);
            AccountType acctType = iW8User == null ? AccountType.Driver : AccountType.ixdeRo;
            CreateSession newSession = new Classes.Security.Session.CreateSession();
            AccountTemplate accountTemplate;

            if (iW8User != null)
            {
                newSession = new Classes.Security.Session.CreateSession()
                {
                    AccountId = iW8User.Id,
                    SessionAccountType = AccountType.ixdeRo,
                    SessionType = sessionType
                };

                // Name is set to the email here, while BuildSessionAuthResultAsync builds it from
                // first and last name for the same kind of account.
                accountTemplate = new AccountTemplate()
                {
                    Id = iW8User.Id,
                    Name = iW8User.Email,
                    Email = iW8User.Email,
                    RefNo = iW8User.RefNo,
                    RegNo = string.Empty,
                    AccountType = AccountType.ixdeRo,
                    UserSettings = iW8User.UserSettings?.FirstOrDefault()
                };

                // The timestamp is set on a tracked entity, but this method saves nothing after
                // it, so it is written only by a later SaveChanges on the same context.
                iW8User.LastSessionCreated_UTC = DateTime.UtcNow;
            }
            else
            {
                newSession = new Classes.Security.Session.CreateSession()
                {
                    AccountId = driver.Id,
                    SessionAccountType = AccountType.Driver,
                    SessionType = sessionType
                };

                // Driver results always carry RefNo 0 and take RegNo from the driver record.
                accountTemplate = new AccountTemplate()
                {
                    Id = driver.Id,
                    Name = driver.Name!,
                    Email = driver.Email,
                    RefNo = 0,
                    RegNo = driver.RegNo,
                    AccountType = AccountType.ixdeRo,
                    UserSettings = null
                };
            }

            // Blocks until the store has registered the session and returned its id.
            Guid sessionId = _telretiaSessions.CreateNewSessionAsync(newSession).Result;

            // The expiry here is computed as one hour from now rather than read back from the
            // store. The locations and permissions come from whichever account matched.
            return new AuthResult()
            {
                AuthedAccount = new AuthedAccount()
                {
                    Account = iW8User ?? (object)driver!,
                    AccountType = acctType,
                    Locations = iW8User?.Locations.Select(opt => opt.Location).ToList() ?? driver?.Locations.Select(opt => opt.Location).ToList(),
                },
                AccountTemplate = accountTemplate,
                LocationPermissions = iW8User?.Locations.Select(userLocation => new AccountLocationPermission
                {
                    IW8LocationId = userLocation.LocationId,
                    RoleTemplate = userLocation.AccountPermissions
                }).ToList() ?? driver?.Locations.Select(userLocation => new AccountLocationPermission
                {
                    IW8LocationId = userLocation.LocationId,
                    RoleTemplate = userLocation.AccountPermissions
                }).ToList(),
                SessionKey = sessionId.ToString(),
                SessionType = sessionType,
                SessionExp = DateTime.UtcNow.AddHours(1),
                ErrorCode = null,
                ErrorReason = null
            };
        }

        /// <summary>
        /// Only administrators using an ixdeRo-type session who have access to the company may
        /// create tokens. The checks run in that order, and the first one that fails decides the
        /// message. An expiry, if given, must lie in the future; a null expiry is stored as is.
        /// </summary>
        public async Task<IW8APIToken> CreateAPITokenAsync(int iw8CompanyId, CreateAPITokenRequest tokenRequest, AuthResult authResult)
        {
            if (!authResult.IsIW8Administrator)
            {
                throw new InsufficientPermissionsException("Must have ixdeRo administrative permissions to complete request");
            }
            else if (authResult.AuthedAccount.AccountType != AccountType.ixdeRo)
            {
                throw new InsufficientPermissionsException("Request must be completed using a user session with ixdeRo Administrative privileges");
            }
            else if (!authResult.HasCompanyAccess(iw8CompanyId))
            {
                throw new InsufficientPermissionsException($"Session does not have access to company id {iw8CompanyId}");
            }

            if (tokenRequest.ExpiresUTC != null && tokenRequest.ExpiresUTC < DateTime.UtcNow)
            {
                throw new InvalidInputException($"Date/Time provided for expiration has already passed. Date/Time provided '{tokenRequest.ExpiresUTC}', current Date/Time '{DateTime.UtcNow}'");
            }

            // All requested location ids are loaded in one query and then checked one by one. An
            // unknown id throws InvalidInputException, and an id owned by another company throws
            // InvalidOperationException, so nothing is saved unless every location passes.
            var requestLocationIds = tokenRequest.IW8Locations.Select(l => l.IW8LocationID).ToList();
            var allLocations = _iw8Ctx.IW8Locations.AsNoTracking().Where(loc => requestLocationIds.Contains(loc.Id))
                .Select(loc => new
                {
                    LocationID = loc.Id,
                    CompanyId = loc.CompanyId
                }).ToList();

            foreach (var request in tokenRequest.IW8Locations)
            {
                var location = allLocations.FirstOrDefault(loc => loc.LocationID == request.IW8LocationID);

                var locationCompanyId = location?.CompanyId ?? throw new InvalidInputException($"Location ID {request.IW8LocationID} does not exist");

                if (locationCompanyId != iw8CompanyId)
                {
                    throw new InvalidOperationException($"Location {request.IW8LocationID} do not belong to company {iw8CompanyId}");
                }
            }

            //Create a new api token
            IW8APIToken newAPIToken = new IW8APIToken()
            {
                RecordCreated = DateTime.UtcNow,
                RecordEdited = DateTime.UtcNow,
                RecordDeleted = false,
                Token = Guid.NewGuid(),
                Name = tokenRequest.Name,
                IsSuspended = false,
                Expires = tokenRequest.ExpiresUTC,
                IW8CompanyID = iw8CompanyId,
                CreatedByID = authResult.AccountTemplate!.Id,
                LastContact = DateTime.UtcNow,
                Locations = tokenRequest.IW8Locations.Select(location => new IW8APITokenLocations(location.IW8LocationID, location.AccountPermissions.ToJSON())).ToList()
            };

            _iw8Ctx.IW8APITokens.Add(newAPIToken);
            await _iw8Ctx.SaveChangesAsync();

            // Detaching after the save means later saves on this shared context no longer track
            // edits made to the returned token.
            _iw8Ctx.Entry(newAPIToken).State = EntityState.Detached;

            return newAPIToken;
        }

        /// <summary>
        /// Loads the token with its company and locations, then runs the same three checks as
        /// CreateAPITokenAsync against the token's own company. The loaded location collection is
        /// cleared before the token itself is removed and saved.
        /// </summary>
        public async Task DeleteAPITokenAsync(Guid apiToken, AuthResult authResult)
        { 
            IW8APIToken? tokenToBeDeleted = await _iw8Ctx.IW8APITokens.Include(token => token.Company).Include(token => token.Locations).FirstOrDefaultAsync(token => token.Token == apiToken);
            if (!authResult.IsIW8Administrator)
            {
                throw new InsufficientPermissionsException("Must have ixdeRo administrative permissions to complete request");
            }
            else if (authResult.AuthedAccount.AccountType != AccountType.ixdeRo)
            {
                throw new InsufficientPermissionsException("Request must be completed using a user session with ixdeRo Administrative privileges");
            }
            else if (!authResult.HasCompanyAccess(tokenToBeDeleted.IW8CompanyID))
            {
                throw new InsufficientPermissionsException($"Session does not have access to company id {tokenToBeDeleted.IW8CompanyID}");
            }

            tokenToBeDeleted.Locations.Clear();
            _iw8Ctx.IW8APITokens.Remove(tokenToBeDeleted);
            _iw8Ctx.SaveChanges();
        }

        /// <summary>
        /// Runs the same checks as the other token methods, then replaces the expiry. A null
        /// request or a null ExpireUTC clears it. Unlike CreateAPITokenAsync, this method does not
        /// check whether the new time has already passed.
        /// </summary>
        public async Task UpdateAPITokenExpireAsync(Guid apiToken, UpdateAPITokenExpireRequest? expireRequest, AuthResult authResult)
        {
            IW8APIToken? apiTokenToBeUpdated = await _iw8Ctx.IW8APITokens.FirstOrDefaultAsync(token => token.Token == apiToken);
            if (!authResult.IsIW8Administrator)
            {
                throw new InsufficientPermissionsException("Must have ixdeRo administrative permissions to complete request");
            }
            else if (authResult.AuthedAccount.AccountType != AccountType.ixdeRo)
            {
                throw new InsufficientPermissionsException("Request must be completed using a user session with ixdeRo Administrative privileges");
            }
            else if (!authResult.HasCompanyAccess(apiTokenToBeUpdated.IW8CompanyID))
            {
                throw new InsufficientPermissionsException($"Session does not have access to company id {apiTokenToBeUpdated.IW8CompanyID}");
            }

            apiTokenToBeUpdated.Expires = expireRequest?.ExpireUTC;
            await _iw8Ctx.SaveChangesAsync();
        }

        /// <summary>
        /// Ends a session by setting its expiry to now rather than deleting it, so ValidateSession
        /// reports it Expired afterwards. The key must be a GUID string, or new Guid throws
        /// FormatException. The method returns true whenever it does not throw.
        /// </summary>
        public bool RemoveSession(string sessionKey)
        {
            Guid sessionId = new(sessionKey);
            var deleteResult = this._telretiaSessions.UpdateSessionExpireAsync(sessionId, DateTime.UtcNow).Result;

            return true;
        }

        #endregion
    }
}
