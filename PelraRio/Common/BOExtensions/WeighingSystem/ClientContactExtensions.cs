/*
 * Keeps a client contact and its linked IW8Users login in step. UpdateAsync copies request fields
 * onto the contact and, depending on how EnableIW8Access changes, deletes the login, creates it,
 * or updates its password; DeleteAsync removes the login and then soft-deletes the contact. A
 * login is found by the contact's email and password, tried first encrypted and then as stored, so
 * those fields must still hold their old values when GetIW8AccountAsync runs.
 * CreateIW8AccountAsync without a context opens and saves its own, while the overload taking a
 * context only adds the entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.Common.BOExtensions.IW8SecuritySettings;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security.ixdeRo;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Common.BOExtensions.WeighingSystem
{
    public static class ClientContactExtensions
    {
        /// <summary>
        /// Opens its own context for the lookup and delete and disposes it afterwards; returns the
        /// removed login's id, or null when no login matches the contact.
        /// </summary>
        public static async Task<int?> DeleteIW8AccountAsync(this ClientContacts self)
        {
            int? returnId = null;
            
            using (var iW8Ctx = ContextBuilder.CreateIW8Context(true, true))
            {
                returnId = await self.DeleteIW8AccountAsync(iW8Ctx);
            }

            return returnId;
        }

        public static async Task<int?> DeleteIW8AccountAsync(this ClientContacts self, iW8SettingsSecurityContext iW8Ctx)
        {
            IW8Users portalAccount = await self.GetIW8AccountAsync(iW8Ctx);
            if (portalAccount == null) return null;
            
            await portalAccount.DeleteFromDatabaseAsync(iW8Ctx);

            return portalAccount.Id;
        }
        
        public static async Task<ClientContacts> UpdateAsync(this ClientContacts self, ModifyClientContactRequest request,
            int? iw8LocationId = null)
        {
            // Runs before any field is overwritten, so the login is still found by the contact's
            // old email and password.
            if (self.EnableIW8Access && !request.EnableIW8Access)
            {
                await self.DeleteIW8AccountAsync();
            }

            // Logins are matched by email, so a changed address would leave GetIW8AccountAsync
            // unable to find this one; the comparison ignores case, so only a change of casing
            // gets through.
            if (self.EnableIW8Access && request.EnableIW8Access &&
                request.Email.ToUpper() != self.Email.ToUpper())
            {
                throw new InvalidOperationException(
                    $"Cannot update email address of client contact while portal ixdeRo account is active");
            }
            
            // A blank password keeps the stored one, which makes passwordChanged false and leaves
            // the login alone; any other value is trimmed.
            request.Password = string.IsNullOrWhiteSpace(request.Password) ? self.Password : request.Password.Trim();
            // Captured before EnableIW8Access is overwritten below, because the later branches
            // compare the old state with the new one.
            bool oldEnableIW8Value = self.EnableIW8Access;
            bool passwordChanged = self.Password != request.Password;
            
            // Created lazily by whichever branch needs it; the two branches exclude each other,
            // since one needs access previously off and the other previously on.
            iW8SettingsSecurityContext iw8Ctx = null;

            self.RecordEdited = DateTime.UtcNow;
            self.RecordDeleted = request.RecordDeleted.GetValueOrDefault();
            self.Name = request.Name;
            self.Surname = request.Surname;
            self.Tel1 = request.Tel1;
            self.Tel2 = request.Tel2;
            self.TelSms = request.TelSms;
            self.Fax1 = request.Fax1;
            self.Email = request.Email?.Trim();
            self.NoReceipts = request.NoReceipts.GetValueOrDefault();
            self.Remarks = request.Remarks;
            self.ReportName = request.ReportName;
            self.AutoRunReport = request.AutoRunReport;
            self.AutoRunTime = request.AutoRunTime;
            self.Address1 = request.Address1;
            self.Address2 = request.Address2;
            self.PostCodeId = request.PostCodeId;
            self.PostOffice = request.PostOffice;
            self.State = request.State;
            self.EnableIW8Access = request.EnableIW8Access;

            if (!oldEnableIW8Value && request.EnableIW8Access)
            {
                // Set first because CreateIW8AccountAsync falls back to the contact's password
                // when no password argument is given; Email was already updated above.
                self.Password = request.Password;

                if (!iw8LocationId.HasValue)
                    throw new ArgumentNullException(
                        $"ixdeRo Location ID must be provided when enabling ixdeRo for client contact");

                iw8Ctx ??= ContextBuilder.CreateIW8Context(false, false);
                
                try
                {
                    await self.CreateIW8AccountAsync(iw8Ctx, iw8LocationId.Value);
                }
                catch (Exception ex)
                {
                    // Rethrows the inner exception when there is one, so callers see the
                    // underlying error rather than its wrapper.
                    throw ex.InnerException ?? ex;
                }
            }

            if (oldEnableIW8Value && request.EnableIW8Access && passwordChanged)
            {
                iw8Ctx ??= ContextBuilder.CreateIW8Context(false, false);
                
                // self.Password still holds the old value, which is what the lookup needs; it is
                // replaced only after the login's password is updated.
                IW8Users? portalAccount = await self.GetIW8AccountAsync(iw8Ctx);
                if (portalAccount == null)
                    throw new Exception($"Unable to locate an existing ixdeRo account for contact");

                portalAccount.UpdatePassword(request.Password);
                self.Password = request.Password;
            }

            // Only the iW8 context is saved here; the contact's own changes stay unsaved until the
            // caller saves them.
            iw8Ctx?.SaveChanges();

            return self;
        }

        /// <summary>
        /// Saves right after the login is added, so the returned entity is already stored when this
        /// returns.
        /// </summary>
        public static async Task<IW8Users> CreateIW8AccountAsync(this ClientContacts self, int locationId,
            string email = null, string password = null)
        {
            IW8Users newAccount;
            
            using (var iw8Ctx = ContextBuilder.CreateIW8Context(false, false))
            {
                newAccount = await self.CreateIW8AccountAsync(iw8Ctx, locationId, email, password);
                await iw8Ctx.SaveChangesAsync();
            }

            return newAccount;
        }
        
        public static async Task<IW8Users> CreateIW8AccountAsync(this ClientContacts self,
            iW8SettingsSecurityContext iw8Ctx, int locationId, string email = null, string password = null)
        {
            // Blank or whitespace arguments fall back to the contact's own email and password,
            // trimmed; an email argument of "  " therefore uses the contact's Email.
            if (string.IsNullOrWhiteSpace(email?.Trim()))
            {
                email = self.Email?.Trim();
            }
            else
            {
                email = email.Trim();
            }

            if (string.IsNullOrWhiteSpace(password?.Trim()))
            {
                password = self.Password?.Trim();
            }
            else
            {
                password = password.Trim();
            }
            
            if (string.IsNullOrWhiteSpace(email))
            {
                throw new InvalidInputException(
                    $"E-Mail is required when enabling ixdeRo for client contact");
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                throw new InvalidInputException(
                    $"Password is required when enabling ixdeRo for client contact");
            }
            
            // Case-insensitive duplicate check that skips logins flagged deleted; a null
            // RecordDeleted still counts as active.
            if (await iw8Ctx.IW8Users.AnyAsync(user =>
                    user.Email.ToUpper() == email.ToUpper() && user.RecordDeleted != true))
            {
                throw new InvalidOperationException($"Account with the email address {email} already exists");
            }

            IW8Locations? location = await iw8Ctx.IW8Locations.FindAsync(locationId);
            if (location == null) throw new EntityNotFoundException($"Location id {locationId} does not exist");

            // Password is stored encrypted; the login gets one settings row tying it to the
            // contact's ClientId, with the location's company and location as defaults, plus one
            // location link and one company link.
            var newLogin = new IW8Users()
            {
                RecordCreated = DateTime.UtcNow,
                RecordEdited = DateTime.UtcNow,

                Email = email,
                Password = new TelretiaEncrypter().Encrypt(password),
                CompanyId = 9999,
                Guid = System.Guid.NewGuid().ToString(),
                UserSettings = new List<IW8UserSettings>()
                {
                    new IW8UserSettings()
                    {
                        RecordCreated = DateTime.UtcNow,
                        RecordEdited = DateTime.UtcNow,
                        RecordDeleted = false,
                        DefaultCompanyId = location.CompanyId,
                        DefaultLocationId = location.Id,
                        CustomerPortalAccountID = self.ClientId
                    }
                },
                IW8Permissions = null,
                Locations = new List<IW8UserLocations>()
                {
                    new IW8UserLocations()
                    {
                        RecordCreated = DateTime.UtcNow,
                        RecordEdited = DateTime.UtcNow,
                        RecordDeleted = false,
                        LocationId = locationId
                    }
                },
                Companies = new List<IW8UserCompanies>()
                {
                    new IW8UserCompanies()
                    {
                        RecordCreated = DateTime.UtcNow,
                        RecordEdited = DateTime.UtcNow,
                        RecordDeleted = false,
                        CompanyId = location.CompanyId
                    }
                }
            };

            // Only adds the login to the context; saving is left to the caller.
            iw8Ctx.IW8Users.Add(newLogin);

            return newLogin;
        }

        public static async Task<IW8Users?> GetIW8AccountAsync(this ClientContacts self, iW8SettingsSecurityContext iW8Ctx)
        {
            // legacy support: password were not always encrypted
            string encryptedPw = new TelretiaEncrypter().Encrypt(self.Password);
            // The encrypted match is tried first, so when both forms exist the encrypted record
            // wins; the result is null when neither matches.
            IW8Users? portalAccount = await iW8Ctx.IW8Users
                .Where(usr => usr.Email == self.Email && usr.Password == encryptedPw)
                .FirstOrDefaultAsync();
            if (portalAccount == null) portalAccount = await iW8Ctx.IW8Users
                .Where(usr => usr.Email == self.Email && usr.Password == self.Password)
                .FirstOrDefaultAsync();
            
            return portalAccount;
        }

        public static async Task DeleteAsync(this ClientContacts self, iW8SettingsSecurityContext iW8Ctx)
        {
            // An already deleted contact is left untouched, including any login it has.
            if (self.RecordDeleted.GetValueOrDefault()) return;

            if (self.EnableIW8Access)
            {
                if (iW8Ctx == null)
                    throw new ArgumentNullException($"ClientContact.Delete() -> ixdeRo context is required when deleting a contact enabled for ixdeRo");
                
                // The login, when found, is removed first; the contact itself is only flagged
                // deleted and is not saved here.
                await self.DeleteIW8AccountAsync(iW8Ctx);
            }

            self.RecordDeleted = true;
            self.RecordEdited = DateTime.UtcNow;
        }
    }
}
