/*
 * Extension methods that manage an account in the security database: ending its sessions,
 * soft-deleting it, and granting or revoking location and company access. Location access drives
 * company access. AddLocationAccess also ensures a company row for the location's company, and
 * RemoveLocationAccess drops the company rows once no remaining location belongs to that company.
 * CreateNew fills a blank account, grants its first location through AddLocationAccess, and
 * derives the default settings from the rows that produces. Apart from the two context-taking
 * methods, these only change in-memory objects and leave saving to the caller.
 */
using PelraRio.ErrorHandling.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using PelraRio.Security.ixdeRo;
using PelraRio.Security.Models;
using PelraRio.Common.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Extensions;

namespace PelraRio.Common.BOExtensions.IW8SecuritySettings
{
    public static class UserExtensions
    {
        /// <summary>
        /// When no context is passed, a new one is created, and only then are the removals saved
        /// and the context disposed. With a caller's context the sessions are only marked for
        /// removal, and the caller must call SaveChanges.
        /// </summary>
        public static void EndAllSessions(this IW8Users self, iW8SettingsSecurityContext ctx = null)
        {
            var createdNewContext = ctx == null;
            if (ctx == null)
            {
                ctx = SQL.ContextBuilder.CreateIW8Context();
            }

            // ToList runs the query now so RemoveRange gets concrete entities; an account with no
            // sessions leads to no removal.
            var existingSessions =
                ctx.IW8Sessions.Where(
                    session =>
                        session.SessionAccountType == AccountType.IW8User &&
                        session.SessionAccountId == self.Id).ToList();
            if (existingSessions.Count > 0)
            {
                ctx.IW8Sessions.RemoveRange(existingSessions);
            }
            // the session check when login occurs will eventually remove these sessions, but might as well save some time for them
            if (createdNewContext)
            {
                ctx.SaveChanges();
                ctx.Dispose();
            }
        }

        /// <summary>
        /// Removes the account's sessions and its company, location and settings rows outright. It
        /// clears the account's Id from error logs so those rows stay, and soft-deletes the account
        /// row itself by setting RecordDeleted. The context is disposed only when it was created
        /// here.
        /// </summary>
        public static async Task DeleteFromDatabaseAsync(this IW8Users self, iW8SettingsSecurityContext ctx = null)
        {
            var createdNewContext = ctx == null;
            if (ctx == null)
            {
               ctx = SQL.ContextBuilder.CreateIW8Context();
            }
            // User sessions will be removed based on database, will eventually be removed even without this call
            var transaction = ctx.Database.BeginTransaction().GetDbTransaction();
            try
            {
                // The five statements run one after another on one context and one transaction.
                // A failure in any of them lands in the catch block, which rolls back the whole
                // transaction.
                await ctx.Database.ExecuteSqlCommandAsync(
                    $"DELETE FROM [IXDERO_Sessions] WHERE [SessionAccountType] = {1} AND [SessionAccountId] = {self.Id}",
                    transaction);
                await ctx.Database.ExecuteSqlCommandAsync(
                    $"DELETE FROM [IXDERO_UserCompanies] WHERE [UserID] = {self.Id}",
                    transaction);
                await ctx.Database.ExecuteSqlCommandAsync(
                    $"DELETE FROM [IXDERO_UserLocations] WHERE [UserID] = {self.Id}",
                    transaction);
                await ctx.Database.ExecuteSqlCommandAsync(
                    $"DELETE FROM [IXDERO_UserSettings] WHERE [UserID] = {self.Id}",
                    transaction);
                await ctx.Database.ExecuteSqlCommandAsync(
                    $"UPDATE [IXDERO_APIErrorLogs] SET [RequestUserID] = NULL WHERE [RequestUserID] = {self.Id}",
                    transaction);
                await ctx.Database.ExecuteSqlCommandAsync(
                    $"UPDATE [IXDERO_Users] SET [RecordDeleted] = 1 WHERE [ID] = {self.Id}", transaction);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception("Exception thrown while trying write changes to database", ex);
            }

            if (createdNewContext)
            {
                ctx.Dispose();
            }

        }

        /// <summary>
        /// Creates both collections when they are missing so it can run on a fresh object. An
        /// active row for the same location throws. A soft-deleted one does not block and is left
        /// as is, with a new row added beside it. Example: for location 5 of company 2 with no
        /// company-2 row, a new location row is added and, through AddCompanyAccess, a new company
        /// row. If a deleted company-2 row exists, it is revived instead.
        /// </summary>
        public static void AddLocationAccess(this IW8Users self, IW8Locations location)
        {
            if (self.Locations == null)
            {
                self.Locations = new List<IW8UserLocations>();
            }
            if (self.Companies == null)
            {
                self.Companies = new List<IW8UserCompanies>();
            }
            var existingLocationAccess = self.Locations.FirstOrDefault(loc => loc.LocationId == location.Id);
            var existingCompanyAccess = self.Companies.FirstOrDefault(company => company.CompanyId == location.CompanyId);
            if (existingLocationAccess != null && !existingLocationAccess.RecordDeleted)
            {
                throw new InvalidOperationException($"Account already has access to location {location.Id}");
            }
            self.Locations.Add(new IW8UserLocations
            {
                RecordCreated = DateTime.UtcNow,
                RecordEdited = DateTime.UtcNow,
                RecordDeleted = false,
                RefNo = 1,
                LocationId = location.Id
            });
            // if company access doesn't exist or is currently deleted then add or update it
            if (existingCompanyAccess != null && existingCompanyAccess.RecordDeleted)
            {
                existingCompanyAccess.RecordDeleted = false;
            }
            else if (existingCompanyAccess == null)
            {
                self.AddCompanyAccess(location.CompanyId);
            }
        }

        public static void RemoveLocationAccess(this IW8Users self, IW8Locations location)
        {
            // if IXDERO_User object doesn't have location access loaded we can't really do anything
            if (self.Locations == null)
            {
                throw new Exception("IW8User.RemoveLocationAccess() -> Locations must be loaded to call this function");
            }
            var existingLocationAccess = self.Locations.FirstOrDefault(loc => loc.LocationId == location.Id);
            if (existingLocationAccess == null || existingLocationAccess.RecordDeleted)
            {
                throw new InvalidOperationException(
                    $"IW8User.RemoveLocationAccess() -> User {self.Id} does not have access to {location.Id}");
            }
            // if we're removing last location access to a company we might also want to remove company access
            // this logic could move outside of this extension if it takes too long
            // or it could run on a cron job that removes any empty locations
            self.Locations.Remove(existingLocationAccess);
            // Reads Location.CompanyId on each remaining row, so the Location navigation must be
            // loaded for all of them. When no remaining row points at this company, company access
            // is dropped too.
            if (!self.Locations.Any(userLoc => userLoc.Location.CompanyId == location.CompanyId))
            {
                self.RemoveCompanyAccess(location.CompanyId);
            }
        }

        /// <summary>
        /// Takes every row for the company, deleted or not, and removes it from the collection
        /// rather than flagging it. ToList copies the rows first so the collection is not changed
        /// while it is being enumerated. Companies must already be loaded.
        /// </summary>
        public static void RemoveCompanyAccess(this IW8Users self, int companyId)
        {
            var changedObjs = self.Companies.Where(userCompany => userCompany.CompanyId == companyId).ToList();
            if (changedObjs.Count() == 0)
            {
                return;
            }
            // if no relationship exists, then no changes can be made
            foreach (var userCompany in changedObjs)
            {
                self.Companies.Remove(userCompany);
            }
        }

        /// <summary>
        /// Only active rows count, so a company whose rows are all soft-deleted gets a fresh row
        /// rather than a revived one; AddLocationAccess revives such rows itself before reaching
        /// here.
        /// </summary>
        public static void AddCompanyAccess(this IW8Users self, int companyId)
        {
            // if company access already exists we don't need to do anything
            var existingCompanyAccess =
                self.Companies.Where(userCompany => userCompany.CompanyId == companyId && !userCompany.RecordDeleted)
                    .Count();
            if (existingCompanyAccess > 0)
            {
                return;
            }
            self.Companies.Add(new IW8UserCompanies
            {
                RecordCreated = DateTime.UtcNow,
                RecordEdited = DateTime.UtcNow,
                RecordDeleted = false,
                CompanyId = companyId
            });
        }

        /// <summary>
        /// The preconditions are checked in order: a non-blank email and password, a location, and
        /// an Id of zero or less marking an unsaved account. Each failure throws before anything is
        /// changed.
        /// </summary>
        public static void CreateNew(this IW8Users self, string email, string password, IW8Locations location, AccountRole iw8Permissions = null,
            AccountRole locationPermissions = null)
        {
            if (string.IsNullOrEmpty(email.Trim()))
            {
                throw new InvalidInputException("IW8Users.CreateNew() -> Email is required");
            }
            if (string.IsNullOrEmpty(password.Trim()))
            {
                throw new InvalidInputException("IW8Users.CreateNew() -> Password is required");
            }
            if (location == null)
            {
                throw new ArgumentNullException(
                    "IW8Users.CreateNew() -> Initial location for access must be provided");
            }
            if (self.Id > 0)
            {
                throw new InvalidOperationException("IW8Users.CreateNew() -> Operation can only be called on new user objects");
            }

            self.RecordCreated = DateTime.UtcNow;
            self.RecordEdited = DateTime.UtcNow;
            self.Email = email;
            self.Password = new TelretiaEncrypter().Encrypt(password);
            self.CompanyId = 9999;
            self.Guid = Guid.NewGuid().ToString();
            self.UserSettings = new List<IW8UserSettings>();

            self.IW8Permissions = iw8Permissions == null ? null : iw8Permissions.ToJSON();

            // Both collections are reset to empty, so after AddLocationAccess they hold exactly
            // one location row and one company row.
            self.Companies = new List<IW8UserCompanies>();
            self.Locations = new List<IW8UserLocations>();

            self.AddLocationAccess(location);
            // The defaults come from those rows: for location 5 of company 2, DefaultLocationId
            // becomes 5 and DefaultCompanyId becomes 2.
            self.UserSettings.Add(new IW8UserSettings()
            {
                RecordCreated = DateTime.UtcNow,
                RecordEdited = DateTime.UtcNow,
                RecordDeleted = false,
                RefNo = 1,
                DefaultLocationId = self.Locations.FirstOrDefault()?.LocationId,
                DefaultCompanyId = self.Companies.FirstOrDefault()?.CompanyId,
                DefaultDepartmentId = 1
            });
        }

        /// <summary>
        /// Only sets the in-memory fields, so nothing is saved until the caller saves the context.
        /// The password goes through the same encrypter CreateNew uses.
        /// </summary>
        public static void UpdatePassword(this IW8Users self, string password)
        {
            self.RecordEdited = DateTime.UtcNow;
            self.Password = new TelretiaEncrypter().Encrypt(password);
        }
    }
}
