/*
 * Serves the api/users endpoints that list, read, create, re-password and soft-delete user
 * accounts in the settings-security database reached through the injected context. Most actions
 * first authorize the request with TelretiaAuthorization and then limit what they read or change
 * to the companies of the session's locations. Creation builds a user together with its company
 * link, location links and a settings row, giving each new RefNo one more than the highest one
 * stored. A password change first runs isValid, which tries an AES-ciphertext match on
 * API_Password and then a TelretiaEncrypter or plain-text match on Password. Deletion only sets
 * RecordDeleted flags, on the user and on its child rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using PelraRio.Security.Authorization;
using PelraRio.Security.Models;
using PelraRio.Security.ixdeRo;
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.Common.Models;
using PelraRio.Security.Extensions;
using PelraRio.Common.BOExtensions.IW8SecuritySettings;
using PelraRio.ErrorHandling.Models;
using PelraRio.APIModels.Request;
using PelraRio.ErrorHandling.Exceptions;
using System.Net;
using System.Text;
using System.Security.Cryptography;
namespace PelraRio.Controllers
{
    [Route("api/users")]
    [ApiExplorerSettings(GroupName = "TelretiaGeneral", IgnoreApi = true)]
    public class UserController : Controller
    {
        /// <summary>
        /// One context serves every action of a request; isValid takes it as a parameter rather
        /// than reading this field.
        /// </summary>
        private readonly iW8SettingsSecurityContext _context;

        public UserController(iW8SettingsSecurityContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns true when some row has exactly this email and the password matches in one of two
        /// ways: its AES ciphertext equals API_Password, or Password holds the text as given or as
        /// TelretiaEncrypter encrypts it. A null or empty username or password returns false before
        /// any query runs, which also keeps EncryptStringToBytes_Aes from throwing on an empty
        /// text. RecordDeleted is not checked here.
        /// </summary>
        private bool isValid(string _username, string _password, iW8SettingsSecurityContext dataContext)
        {
            if (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_password))
            {
                return false;
            }
            // myAes only carries the derived Key and IV; EncryptStringToBytes_Aes builds its own
            // Aes instance from them.
            using (Aes myAes = Aes.Create())
            {
                const string key = "YOUR-AES-KEY-PASSPHRASE";
                byte[] Key = new byte[16], IV = new byte[16];
                Encoding encoding = Encoding.ASCII;
                // Key and IV both come from the 64-byte SHA-512 hash of the ASCII passphrase:
                // bytes 0 to 15 become the 128-bit key and bytes 32 to 47 become the IV. The
                // derivation is fixed, so one password always gives the same ciphertext, and that
                // is what lets the query below compare it with a stored value.
                Byte[] hashArray = encoding.GetBytes(key);
                SHA512Managed sha512 = new SHA512Managed();
                sha512.ComputeHash(hashArray);
                byte[] keyHash = sha512.Hash;
                for (int i = 0; i < 16; i++)
                {
                    Key[i] = keyHash[i];
                }
                for (int i = 32; i < 48; i++)
                {
                    IV[i - 32] = keyHash[i];
                }
                myAes.Key = Key;
                myAes.IV = IV;
                byte[] encrypted = EncryptStringToBytes_Aes(_password, myAes.Key, myAes.IV);
                // The email must match as given, with no uppercasing, unlike the other lookups in
                // this controller.
                var query = from m in dataContext.IW8Users
                            where m.Email == _username && m.API_Password == encrypted
                            select new { m.Id, m.Email };

                var user = query.FirstOrDefault();
                if (user != null)
                    return true;

                // The login stores passwords TelretiaEncrypter-encrypted; older rows hold plain text.
                var encryptedPassword = new TelretiaEncrypter().Encrypt(_password);
                // One query covers both stored formats, so a row matches whichever form its
                // Password holds.
                query = from m in dataContext.IW8Users
                        where m.Email == _username && (m.Password == _password || m.Password == encryptedPassword)
                        select new { m.Id, m.Email };

                user = query.FirstOrDefault();
                if (user != null)
                    return true;
                return false;
            }
        }
        /// <summary>
        /// Encrypts the text with the Aes defaults (CBC mode, PKCS7 padding) and returns the
        /// ciphertext. A null or empty text, key or IV throws ArgumentNullException. Output length
        /// is the UTF-8 byte count rounded up to the next 16-byte block; a 10-byte password gives
        /// 16 bytes and a 16-byte one gives 32.
        /// </summary>
        private static byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key, byte[] IV)
        {
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");
            byte[] encrypted;
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // StreamWriter writes UTF-8 with no byte-order mark. Disposing it also
                        // disposes the CryptoStream, which writes the final padded block, so
                        // ToArray must run after this block ends or the last block would be lost.
                        // ToArray still works on the MemoryStream once it is closed.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {

                            swEncrypt.Write(plainText);
                        }
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }
            return encrypted;
        }
        /// <summary>
        /// Reverses EncryptStringToBytes_Aes when given the same key and IV, reading the decrypted
        /// bytes back as text. A null or empty ciphertext, key or IV throws ArgumentNullException.
        /// </summary>
        private static string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] Key, byte[] IV)
        {
            if (cipherText == null || cipherText.Length == 0)
                throw new ArgumentNullException("cipherText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");
            string plaintext = null;
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            return plaintext;
        }

        /// <summary>
        /// Lists the users linked to the session's companies, or to one of them when companyId is
        /// given, with an optional case-insensitive email substring, then applies Filter(auth) and
        /// pages the result. With 60 matches, page=3 and pageSize=25, it skips 50 and returns 10,
        /// so TotalResults is 60 and RecordsReturned is 10.
        /// </summary>
        [ProducesResponseType(typeof(SearchResultsView<IW8UserView>), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.BadRequest)]
        [HttpGet("all")]
        public async Task<IActionResult> GetUsers([FromQuery] int? companyId, [FromQuery] string email = null, [FromQuery] bool showDeleted = false, [FromQuery] int page = 1, [FromQuery] int pageSize = 25)
        {
            var authorization = new TelretiaAuthorization(_context);
            var auth = authorization.Authorize(Request);


            // Rows come from the user-company links, so a user linked to two of the session's
            // companies appears once per link.
            IQueryable<IW8UserCompanies> users = _context.IW8UserCompanies.Include(opt => opt.User);

            // The session's companies are taken from its locations, so a company appears once for
            // each of its locations; Contains and Any are unaffected by the repeats.
            var sessionCompanyIds = auth.AuthedAccount.Locations.Select(opt => opt.CompanyId).ToList();

            if (companyId != null)
            {
                // A company outside the session gives 400, not an empty list.
                if (!sessionCompanyIds.Any(id => id == companyId))
                    return BadRequest(new ErrorResultView("Invalid Input", $"Session does not have access to company id {companyId}"));

                users = users.Where(opt => opt.CompanyId == companyId.Value);
            }
            else
            {
                users = users.Where(opt => sessionCompanyIds.Contains(opt.CompanyId));
            }

            if (!String.IsNullOrEmpty(email))
            {
                // Both sides are uppercased, so the match ignores case whatever the database
                // collation.
                email = email.ToUpper();

                users = users.Where(opt => opt.User.Email.ToUpper().Contains(email));
            }

            // ToList loads every matching user before paging, so the count and the Skip/Take run
            // in memory.
            var usersResults = users.Select(opt => opt.User).Filter(auth).ToList();

            var results = new SearchResultsView<IW8UserView>()
            {
                MetaData = new ResultsMetaView()
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = usersResults.Count(),
                },
                Results = usersResults.Skip((page - 1) * pageSize).Take(pageSize).Select(user => new IW8UserView(user)).ToArray(),
            };
            // RecordsReturned falls below PageSize on the last page and is 0 for a page past the
            // end.
            results.MetaData.RecordsReturned = results.Results.Length;
            return Ok(results);
        }

        /// <summary>
        /// One user by id, only if a link row ties it to a session company; a missing user and one
        /// outside the session both give the same 404.
        /// </summary>
        [ProducesResponseType(typeof(IW8UserView[]), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.NotFound)]
        [HttpGet("{userId:int}")]
        public async Task<IActionResult> GetUserById([FromRoute] int userId)
        {
            var authorization = new TelretiaAuthorization(_context);
            var auth = authorization.Authorize(Request);
            var sessionCompanyIds = auth.AuthedAccount.Locations.Select(opt => opt.CompanyId).ToList();

            // Filtering on the link row checks existence and access in a single query.
            var user = await _context.IW8UserCompanies.Include(opt => opt.User).Where(opt => opt.UserId == userId && sessionCompanyIds.Contains(opt.CompanyId)).Select(opt => opt.User).FirstOrDefaultAsync();
            if (user == null)
                return NotFound(new ErrorResultView("Entity Not Found", $"UserId {userId} does not exist or is not associated with current session companies"));

            return Ok(new IW8UserView(user));
        }

        /// <summary>
        /// A path segment made only of digits matches the constrained {userId:int} route, which
        /// takes precedence, so this action only sees values that are not integers. The email is
        /// compared case-insensitively among users not marked deleted.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet("{email}", Name = "GetUser")]
        public async Task<IActionResult> GetUser([FromRoute] string email)
        {
            var authorization = new TelretiaAuthorization(_context);

            var user = _context.IW8Users
                .Include(opt => opt.Companies)

                .Include(opt => opt.Locations)
                .ThenInclude(userLocation => userLocation.Location)
                .FirstOrDefault(opt => opt.Email.ToUpper() == email.ToUpper() && opt.RecordDeleted == false);

            if (user == null)
            {
                var error = new ErrorResultView { ErrorReason = "Entity not found" };
                return StatusCode((int)HttpStatusCode.NotFound, error);
            }
            // The 404 above is returned before Authorize runs, so authorization happens only for
            // an email that exists.
            AuthResult auth = null;

            auth = authorization.Authorize(Request);

            var sessionCompanyIds = auth.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();

            // Access runs through the companies of the user's locations, not its company links;
            // this needs the ThenInclude above, or userLocation.Location would not be loaded.
            if (!user.Locations.Any(userLocation => sessionCompanyIds.Contains(userLocation.Location.CompanyId)))
            {
            
                throw new InsufficientPermissionsException("Session does not have access to this entity");
            }

            return Ok(new IW8UserView(user));
        }


        /// <summary>
        /// Creates a user under one company. The steps run in order: model validation, company
        /// access, then a duplicate check on email among users not marked deleted, comparing in
        /// upper case. The user, its links and its settings are saved together by one
        /// SaveChangesAsync. RefNo is the highest stored RefNo plus one, so 41 gives 42.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost("{companyid:int}")]
        public async Task<IActionResult> PostUser([FromRoute] int companyid, [FromBody] CreateUserRequest user)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            if (!new TelretiaAuthorization(_context).Authorize(Request).HasCompanyAccess(companyid))
                throw new InsufficientPermissionsException($"Session does not have access to company id {companyid}");

            if (_context.IW8Users.Any(opt => opt.Email.ToUpper() == user.Username.ToUpper() && opt.RecordDeleted == false))
                return BadRequest(new ErrorResultView("Duplicate Entry", $"Account with e-mail Address {user.Username} already exists"));


            var iw8User = new IW8Users()
            {
                RecordCreated = DateTime.UtcNow,
                RecordDeleted = false,
                RecordEdited = null,
                Email = user.Username,
                Password = new TelretiaEncrypter().Encrypt(user.Password),
                RefNo = _context.IW8Users.OrderByDescending(opt => opt.RefNo).FirstOrDefault().RefNo + 1,
                CompanyId = 99999,
                Guid = Guid.NewGuid().ToString(),
                UserSettings = new List<IW8UserSettings>(),
                Locations = new List<IW8UserLocations>(),
                Companies = new List<IW8UserCompanies>()
            };

            //Associate User with following Company
            iw8User.Companies.Add(new IW8UserCompanies()
            {
                RecordCreated = DateTime.UtcNow,
                RecordDeleted = false,
                RecordEdited = null,
                CompanyId = companyid
            });

            //Associate User with Default Location
            var ulId = _context.IW8UserLocations.OrderByDescending(opt => opt.RefNo).FirstOrDefault().RefNo + 1;
            // W8LocationId is matched against location RefNo within this company; only that
            // location is linked, and its Id becomes the default location.
            if (user.W8LocationId != null)
            {
                var w8Location = _context.IW8Locations.FirstOrDefault(opt => opt.RefNo == user.W8LocationId && opt.CompanyId == companyid)?.Id;

                if (w8Location == null)
                    return StatusCode(400, new ErrorResultView { ErrorReason = $"W8LocationId value {user.W8LocationId} does not exist for company id {companyid}" });

                iw8User.Locations.Add(new IW8UserLocations()
                {
                    RecordCreated = DateTime.UtcNow,
                    RecordEdited = null,
                    RecordDeleted = false,
                    LocationId = (int)w8Location,
                    RefNo = ulId
                });

                // This overwrites any DefaultLocationId the caller sent.
                user.DefaultLocationId = w8Location;
            }
            else
            {
                // With no W8LocationId, every location of the company is linked, with consecutive
                // RefNos: if ulId is 100 and there are three locations, they get 100, 101 and 102.
                // The default is the caller's DefaultLocationId if given, otherwise the first id,
                // or 0 when the company has no locations.
                var locations = _context.IW8Locations.Where(opt => opt.CompanyId == companyid).Select(opt => opt.Id).ToList();

                foreach (var id in locations)
                {
                    iw8User.Locations.Add(new IW8UserLocations()
                {
                    RecordCreated = DateTime.UtcNow,
                    RecordDeleted = false,
                    RecordEdited = null,
                    LocationId = id,
                    RefNo = ulId
                });
                    ulId = ulId + 1;
                }

                user.DefaultLocationId = user.DefaultLocationId ?? locations.FirstOrDefault();

            }



            //Create UserSettings
            var iw8UserSettings = new IW8UserSettings()
            {
                RecordCreated = DateTime.UtcNow,
                RecordDeleted = false,
                RecordEdited = null,
                RefNo = _context.IW8UserSettings.Max(opt => opt.RefNo) + 1,
                DefaultLocationId = user.DefaultLocationId,
                DefaultCompanyId = companyid,
                DefaultDepartmentId = 1,
            };

            // A portal link is stored only when both the type and PortalId are given; the type is
            // compared in upper case, so "v" and "V" both set the vehicle id.
            if (!String.IsNullOrEmpty(user.PortalType))
            {
                if (user.PortalId != null)
                {
                    switch (user.PortalType.ToUpper())
                    {
                        case "V":
                            iw8UserSettings.CustomerPortalVehicleID = user.PortalId;
                            break;
                        case "A":
                            iw8UserSettings.CustomerPortalAccountID = user.PortalId;
                            break;
                        case "D":
                            iw8UserSettings.CustomerPortalDriverID = user.PortalId;
                            break;
                        default:
                            //Dont Associate
                            break;
                    }
                }
            }
            // The settings, company link and location links all hang off the user's collections,
            // so EF inserts the whole graph in one save and fills in their user keys.
            iw8User.UserSettings.Add(iw8UserSettings);

            // Only the save and the response sit inside the try; an error from an earlier step
            // propagates instead of becoming this 500.
            try
            {
                _context.IW8Users.Add(iw8User);

                await _context.SaveChangesAsync();

                var user_View = new { id = iw8User.Id, email = iw8User.Email, password = iw8User.Password, guid = iw8User.Guid, recordCreated = iw8User.RecordCreated };

                return StatusCode((int)HttpStatusCode.Created, user_View);
            }
            catch( Exception ex)
            {

                var error = new ErrorResultView { ErrorReason = $"Exception thrown, Unable to save new user to Database => {ex.ToString()}" };
                return StatusCode((int)HttpStatusCode.InternalServerError, error);
            }
           
        }

 
        /// <summary>
        /// Changes a password once isValid accepts the old one; this action does not call
        /// Authorize. On success it returns 200 with the user row, and otherwise 400.
        /// </summary>
        [HttpPut]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<ActionResult<IEnumerable<IW8Users>>> PutUser([FromBody] ChangePasswordRequest creds)
        {


            bool Status = isValid(creds.username, creds.oldPassword, _context);
            if (Status)
            {
                // SingleOrDefault throws InvalidOperationException when more than one row has this
                // exact email, deleted rows included.
                var user = _context.IW8Users.SingleOrDefault(b => b.Email == creds.username);  //select user
                if (user != null)
                {
                    // The change is saved synchronously before the response is built.
                    user.UpdatePassword(creds.newPassword);
                    _context.SaveChanges();
                }
                return Ok(user);

            }

            var error = new ErrorResultView { ErrorReason = "Invalid Credentials" };
            return BadRequest(error); 
        }
        
        /// <summary>
        /// Soft-deletes a user found by a case-insensitive email match. Rows already marked deleted
        /// are not excluded from the lookup. Access needs any one of the user's company links to be
        /// a company the session may use.
        /// </summary>
        [HttpDelete("{email}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> DeleteUser([FromRoute] string  email)
        {
            
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var auth = new TelretiaAuthorization(_context).Authorize(Request);

            var user = _context.IW8Users
                .Include(opt => opt.Locations)
                .Include(opt => opt.UserSettings)
                .Include(opt => opt.Companies)
                .FirstOrDefault(m => m.Email.ToUpper() == email.ToUpper());

            if (user == null)
                return NotFound();

            if (!user.Companies.Any(userCompany => auth.HasCompanyAccess(userCompany.CompanyId)))
                throw new InsufficientPermissionsException("Session does not have access to this entity");

            // The flags on the user and on every loaded child row are written by the single save
            // below.
            user.RecordDeleted = true;

            foreach(var userSettings in user.UserSettings)
            {
                userSettings.RecordDeleted = true;
            }

            foreach(var userCompany in user.Companies)
            {
                userCompany.RecordDeleted = true;
            }

            foreach(var userLocation in user.Locations)
            {
                userLocation.RecordDeleted = true;
            }

            await _context.SaveChangesAsync();

            // Ok(200) returns the number 200 as the response body.
            return Ok(200);
        }

        [HttpDelete("{id:int}")]
        public async Task<ActionResult> DeleteUserById([FromRoute] int id)
        {
            return BadRequest(new ErrorResultView("Under Development", null));
        }


        /// <summary>
        /// Looks up by exact email, deleted rows included, and returns only the email, or 404.
        /// </summary>
        [Obsolete]
        [HttpGet]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<ActionResult <IEnumerable<IW8Users>>> GetUserOld([FromQuery] string userName)
        {
            var query = from m in _context.IW8Users
                        where m.Email == userName
                        select m;
            var user = query.FirstOrDefault();
            if (user == null)
                return NotFound();
            return Ok(user.Email);
        }

        /// <summary>
        /// Creates a user in four saves run in order, unlike PostUser's single save, so a failure
        /// part way through leaves the earlier rows stored. Timestamps use local time here, while
        /// PostUser uses UTC.
        /// </summary>
        [Obsolete]
        [HttpPost("{companyid}/{portalid}/{portaltype}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> PostUserOld([FromRoute]int companyid, [FromRoute] int portalid, [FromRoute] string portaltype, [FromBody] Credentials creds)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            if (!new TelretiaAuthorization(_context).Authorize(Request).HasCompanyAccess(companyid))
                throw new InsufficientPermissionsException($"Session does not have access to company id {companyid}");

            if (_context.IW8Users.Any(opt => opt.Email.ToUpper() == creds.Username.ToUpper() && opt.RecordDeleted == false))
                return BadRequest(new ErrorResultView("Duplicate Entry", $"Account with e-mail Address {creds.Username} already exists"));

            var user = new IW8Users();
            user.Email = creds.Username;
            user.Password = new TelretiaEncrypter().Encrypt(creds.Password);
            var rf = _context.IW8Users.OrderByDescending(o => o.RefNo).FirstOrDefault();
            var refno = rf.RefNo;
            user.RefNo = refno + 1;
            user.RecordCreated = DateTime.Now;
            user.RecordDeleted = false;
            user.CompanyId = 99999;
            user.Guid = Guid.NewGuid().ToString();
            _context.IW8Users.Add(user);
            // The user must be saved first: its Id is assigned on insert, and the settings,
            // company and location rows use it as UserId.
            _context.SaveChanges();
            int uid = user.Id;

            var userSettings = new IW8UserSettings();
            userSettings.UserId = uid;
            // The type is lowercased; any letter other than v, a or d leaves every portal id
            // unset.
            switch (portaltype.ToLower())
            {
                case "v":
                    userSettings.CustomerPortalVehicleID = portalid;
                    break;
                case "a":
                    userSettings.CustomerPortalAccountID = portalid;
                    break;
                case "d":
                    userSettings.CustomerPortalDriverID = portalid;
                    break;
            }
            // Same highest-plus-one rule as the user RefNo.
            refno = _context.IW8UserSettings.OrderByDescending(o => o.RefNo).FirstOrDefault().RefNo;
            userSettings.RefNo = refno + 1;
            // Takes one location id of the company, or 0 when the company has none; it becomes
            // both the default location and the one location link.
            int locId = _context.IW8Locations.Where(m => m.CompanyId == companyid).Select(m => m.Id).FirstOrDefault();
            userSettings.DefaultCompanyId = companyid;
            userSettings.DefaultLocationId = locId;
            userSettings.DefaultDepartmentId = 1;
            userSettings.RecordCreated = DateTime.Now;
            userSettings.RecordDeleted = false;
            _context.IW8UserSettings.Add(userSettings);
            _context.SaveChanges();

            var userCo = new IW8UserCompanies();
            userCo.RecordCreated = DateTime.Now;
            userCo.RecordDeleted = false;
            userCo.UserId = uid;
            userCo.CompanyId = companyid;
            _context.IW8UserCompanies.Add(userCo);
            _context.SaveChanges();

            var usersLoc = new IW8UserLocations();
            usersLoc.RecordCreated = DateTime.Now;
            usersLoc.RecordDeleted = false;

            usersLoc.UserId = uid;
            usersLoc.LocationId = locId;

            // Same highest-plus-one rule for the location link's RefNo.
            refno = _context.IW8UserLocations.OrderByDescending(o => o.RefNo).FirstOrDefault().RefNo;
            usersLoc.RefNo = refno + 1;

            _context.IW8UserLocations.Add(usersLoc);
            _context.SaveChanges();
            return Ok(200);
        }
    }
}
