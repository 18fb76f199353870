/*
 * Builds a serializable view of an AuthResult. Error and session fields are copied, and the
 * application token and account are wrapped in view types. For user or driver accounts, the
 * account's locations are then grouped by company. Each location's departments are read from that
 * location's own database on a worker task, and a failed read yields an empty list instead of an
 * error. The remaining classes are plain data shapes for login results.
 */
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

using IW8Types = PelraRio.SQL.Databases.iW8SettingsSecurity.iW8Type;

namespace PelraRio.Security.Models.View
{
    public class AuthResultView
    {

        public AuthResultView()
        {

        }

        public AuthResultView(AuthResult authResult)
        {
            ErrorCode = authResult.ErrorCode;
            ErrorReason = authResult.ErrorReason;
            SessionKey = authResult.SessionKey;
            SessionExp = authResult.SessionExp;

            // ApplicationToken stays null when the result carries none.
            if (authResult.ApplicationToken != null)
            {
                ApplicationToken = new ApplicationTokenView(authResult.ApplicationToken);
            }

            if (authResult.AuthedAccount != null)
            {
                // Only User and Driver accounts produce an Account here.
                if (authResult.AuthedAccount.AccountType == AccountType.User)
                {
                    var user = authResult.AuthedAccount.Account as IW8Users;
                    Account = new AccountView
                    {
                        Id = user.Id,
                        Email = user.Email,
                        RecordCreated = user.RecordCreated,
                        RecordEdited = user.RecordEdited,
                        RefNo = user.RefNo,
                        MobileDeliveryEnabled = user.MobileDeliveryEnabled,
                        Companies = new List<CompanyLocationIds>()
                    };
                    // IsPortalAccount is copied only for users; for drivers it keeps its default
                    // of false.
                    IsPortalAccount = authResult.IsPortalAccount;
                }
                else if (authResult.AuthedAccount.AccountType == AccountType.Driver)
                {
                    var driver = authResult.AuthedAccount.Account as IW8Drivers;
                    // Drivers get a null RefNo and leave MobileDeliveryEnabled at its default.
                    Account = new AccountView
                    {
                        Id = driver.Id,
                        Email = driver.Email,
                        RecordCreated = driver.RecordCreated,
                        RecordEdited = driver.RecordEdited,
                        RefNo = null,
                        Companies = new List<CompanyLocationIds>()
                    };
                }

                // Company grouping is skipped for MobileTokenUser accounts and when Locations is
                // null, so Companies stays as the empty list created above.
                if (authResult.AuthedAccount.Locations != null && authResult.AuthedAccount.AccountType != AccountType.MobileTokenUser)
                {
                    // One CompanyLocationIds entry is built for each distinct CompanyId among the
                    // account's locations.
                    foreach (var locationGroups in authResult.AuthedAccount.Locations.GroupBy(opt => opt.CompanyId))
                    {
                        List<KeyValuePair<int, LoginResultDepartments[]>> locationDepts = new List<KeyValuePair<int, LoginResultDepartments[]>>();
                        List<Task<KeyValuePair<int, LoginResultDepartments[]>>> loadLocationDepartmentsTasks = new List<Task<KeyValuePair<int, LoginResultDepartments[]>>>();
                        foreach (var location in authResult.AuthedAccount.Locations)
                        {
                            // Each task runs GetLocationDepartments on the thread pool, so the
                            // reads against the different location databases run at the same time.
                            loadLocationDepartmentsTasks.Add(Task.Run(() =>
                            {
                                var depts = GetLocationDepartments(location);
                                return new KeyValuePair<int, LoginResultDepartments[]>(location.Id, depts);
                            }));
                        }
                        // .Result blocks this constructor until every department read has
                        // finished.
                        locationDepts = Task.WhenAll(loadLocationDepartmentsTasks).Result.ToList();

                        // Departments are attached by matching each pair's Key to the location id,
                        // so the order in which tasks finished does not matter; e.g. location 7
                        // takes the array from the pair whose Key is 7. CompanyName comes from the
                        // group's first location and is null when its Company is not loaded.
                        var company = new CompanyLocationIds
                        {
                            CompanyId = locationGroups.Key,
                            CompanyName = locationGroups.FirstOrDefault()?.Company?.Name,
                            Locations = locationGroups.Select(location => new LocationSlimViewModel
                            {
                                Id = location.Id,
                                Name = location.Name,
                                MediaPath = location.Cdnurl,
                                iW8Type = (IW8Types)location.iW8Type,
                                Departments = locationDepts.Where(dept => dept.Key == location.Id).SelectMany(deptGroup => deptGroup.Value.Select(dept => new DepartmentsSlimViewModel { Id = dept.DepartmentID, W8CopmanyID = dept.W8CompanyID, Name = dept.Name })).ToList()
                            }).ToList()
                        };
                        Account.Companies.Add(company);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a connection with the location's own connection string and reads every row of its
        /// Departments table, including rows marked RecordDeleted.
        /// </summary>
        private LoginResultDepartments[] GetLocationDepartments(IW8Locations location)
        {
            List<LoginResultDepartments> depts = new List<LoginResultDepartments>();
            try
            {
                using (var conn = DatabaseProvider.CreateConnection(location.ConnString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT [ID] , [Name], [RecordDeleted], [CompanyID] FROM [Departments]";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Columns are read by name and parsed from their string form, so
                                // ID and CompanyID must render as integers. RecordDeleted is true
                                // only when its text is exactly "1".
                                depts.Add(new LoginResultDepartments
                                {
                                    DepartmentID = int.Parse(reader["ID"].ToString()),
                                    Name = reader["Name"].ToString(),
                                    RecordDeleted = reader["RecordDeleted"].ToString() == "1",
                                    W8CompanyID = int.Parse(reader["CompanyID"].ToString())
                                });
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch
            {
                // skip this item, continue executing
            }

            // A failure at any point (connecting, querying or parsing) is swallowed by the catch
            // above, which returns the rows read before it, possibly none.
            return depts.ToArray();
        }

        public int? ErrorCode { get; set; }
        public string ErrorReason { get; set; }
        public string SessionKey { get; set; }
        public DateTime? SessionExp { get; set; }
        public AccountView Account { get; set; }
        public ApplicationTokenView ApplicationToken { get; set; }
        public bool IsPortalAccount { get; set; }
    }


    /// <summary>
    /// One department row as read by GetLocationDepartments; W8CompanyID holds the row's CompanyID
    /// column.
    /// </summary>
    public class LoginResultDepartments
    {
        public int W8CompanyID { get; set; }
        public int DepartmentID { get; set; }
        public string Name { get; set; }
        public bool RecordDeleted { get; set; }
    }


    public class LoginResultLocation
    {
        public int CompanyID { get; set; }
        public bool RecordDeleted { get; set; }
        public int UserID { get; set; }
        public int LocationID { get; set; }
        public string LocationName { get; set; }
        public string MediaPath { get; set; }
        public iW8Type iW8Type { get; set; }
        public List<LoginResultDepartments> Departments { get; set; }

    }

    public class LoginResultComany
    {
        public int UserID { get; set; }
        public bool RecordDeleted { get; set; }
        public int CompanyID { get; set; }
        public string CompanyName { get; set; }

        public List<LoginResultLocation> Locations { get; set; }
    }

    /// <summary>
    /// Flat login result that nests companies, each with its locations and their departments.
    /// </summary>
    public class LoginResultView
    {
        public string Username { get; set; }
        public bool RecordDeleted { get; set; }
        public int? CompanyID { get; set; }
        public int? LocationID { get; set; }
        public int? DepartmentID { get; set; }
        public string CompanyName { get; set; }
        public string LocationName { get; set; }
        public string MediaPath { get; set; }
        public string ScriptKey { get; set; }
        public int? CustomerPortalAccountID { get; set; }
        public string SessionKey { get; set; }
        public List<LoginResultComany> Companies { get; set; }
    }
}
