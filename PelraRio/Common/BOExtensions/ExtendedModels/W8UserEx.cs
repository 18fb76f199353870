/*
 * Wraps a weighing-system user row with typed per-user boolean settings that are read from and
 * written to the AppSettings table. The class is itself a Users entity, so SetDbModel copies a
 * loaded row's columns into it and GetDbModel hands back the same object. Every setting property
 * fills the cached UserAppSettings list through LoadUserSettings on first use, then looks up its
 * entry by exact name. Setters go through SetUserSetting, which attaches the cached entry to the
 * shared context and saves it at once, so each assignment is a separate database write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Common.BOExtensions.ExtendedModels
{
    public class W8UserEx : Users
    {
        /// <summary>
        /// The same context is given to the settings manager and is used by SetUserSetting to
        /// attach and save changed settings.
        /// </summary>
        private readonly WeighingSystemContext _ctx;
        private readonly AppSettingsManager _appSettings;
        /// <summary>
        /// Filled once by LoadUserSettings and never reloaded, so values changed elsewhere after
        /// the first read are not seen by this instance; null means not yet loaded.
        /// </summary>
        List<AppSettings> UserAppSettings;

        /// <summary>
        /// Only wires up dependencies; the user columns keep their defaults until SetDbModel copies
        /// them in.
        /// </summary>
        public W8UserEx(WeighingSystemContext ctx) : base()
        {
            this._ctx = ctx;
            this._appSettings = new AppSettingsManager(ctx);
        }

        /// <summary>
        /// A reference cast, so the returned Users is this very instance and edits to it show up
        /// here.
        /// </summary>
        public Users GetDbModel()
        {
            return (Users)this;
        }

        /// <summary>
        /// Copies each listed scalar column from a loaded row; Profile is replaced only when the
        /// source has one, so a null Profile on the source leaves any Profile already set here
        /// untouched. Members not listed here keep their current values.
        /// </summary>
        public void SetDbModel(Users user)
        {
            this.Id = user.Id;
            this.RecordVersion = user.RecordVersion;
            this.RecordCreated = user.RecordCreated;
            this.RecordEdited = user.RecordEdited;
            this.RecordDeleted = user.RecordDeleted;
            this.AllowManualWeightEntry = user.AllowManualWeightEntry;
            this.Name = user.Name;
            this.Password = user.Password;
            this.ProfileId = user.ProfileId;
            this.DefaultDepartmentId = user.DefaultDepartmentId;
            this.WelcomeMsg = user.WelcomeMsg;
            this.Remarks = user.Remarks;
            this.Signature = user.Signature;
            this.Uisettings = user.Uisettings;
            this.WebPreferences = user.WebPreferences;
            this.LastWebLogin = user.LastWebLogin;
            this.Email = user.Email;
            this.SqlserverName = user.SqlserverName;
            this.AllowUserToFinishTickets = user.AllowUserToFinishTickets;
            this.AllowUserToReprintChecks = user.AllowUserToReprintChecks;
            this.AllowUserToViewFinishedTickets = user.AllowUserToViewFinishedTickets;
            this.AllowManualPriceAdjustments = user.AllowManualPriceAdjustments;
            this.SendPriceChangeNotification = user.SendPriceChangeNotification;

            if (user.Profile != null)
            {
                this.Profile = user.Profile;
            }
        }

        #region "User Settings"

        /// <summary>
        /// The stored text is parsed with Convert.ToBoolean, so it must read True or False in any
        /// letter case, and a null Value gives false. The setter writes value.ToString(), which
        /// produces True or False, so the round trip stays consistent.
        /// </summary>
        public bool UserRecalculatePrices
        {
            get
            {
                if (UserAppSettings == null)
                {
                    this.LoadUserSettings();
                }
                return Convert.ToBoolean(UserAppSettings.FirstOrDefault((AppSettings setting) =>
                {
                    return setting.Name == "UserRecalculatePrices";
                }).Value);
            }
            set
            {
                this.SetUserSetting("UserRecalculatePrices", value);
            }
        }

        public bool SaveUI
        {
            get
            {
                if (UserAppSettings == null)
                {
                    LoadUserSettings();
                }
                return Convert.ToBoolean(UserAppSettings.FirstOrDefault((AppSettings setting) =>
                {
                    return setting.Name == "SaveUI";
                }).Value);
            }
            set
            {
                this.SetUserSetting("SaveUI", value);
            }
        }

        public bool UserTransportFix
        {
            get
            {
                if (UserAppSettings == null)
                {
                    LoadUserSettings();
                }
                return Convert.ToBoolean(UserAppSettings.FirstOrDefault((AppSettings setting) =>
                {
                    return setting.Name == "UserTransportFix";
                }).Value);
            }
            set
            {
                this.SetUserSetting("UserTransportFix", value);
            }
        }

        public bool UserCalculateAsphaltPrices
        {
            get
            {
                if (UserAppSettings == null)
                {
                    LoadUserSettings();
                }
                return Convert.ToBoolean(UserAppSettings.FirstOrDefault((AppSettings setting) =>
                {
                    return setting.Name == "UserCalculateAsphaltPrices";
                }).Value);
            }
            set
            {
                this.SetUserSetting("UserCalculateAsphaltPrices", value);
            }
        }

        public bool UserShowExportButton
        {
            get
            {
                if (UserAppSettings == null)
                {
                    LoadUserSettings();
                }
                return Convert.ToBoolean(UserAppSettings.FirstOrDefault((AppSettings setting) =>
                {
                    return setting.Name == "UserShowExportButton";
                }).Value);
            }
            set
            {
                this.SetUserSetting("UserShowExportButton", value);
            }
        }

        public bool UserExportFromDate
        {
            get
            {
                if (UserAppSettings == null)
                {
                    LoadUserSettings();
                }
                return Convert.ToBoolean(UserAppSettings.FirstOrDefault((AppSettings setting) =>
                {
                    return setting.Name == "UserExportFromDate";
                }).Value);
            }
            set
            {
                SetUserSetting("UserExportFromDate", value);
            }
        }

        public bool HidePrices
        {
            get
            {
                if (UserAppSettings == null)
                {
                    LoadUserSettings();
                }
                return Convert.ToBoolean(UserAppSettings.FirstOrDefault((AppSettings setting) =>
                {
                    return setting.Name == "HidePrices";
                }).Value);
            }
            set
            {
                this.SetUserSetting("HidePrices", value);
            }
        }

        public bool UserPriceListAdjust
        {
            get
            {
                if (UserAppSettings == null)
                {
                    LoadUserSettings();
                }
                return Convert.ToBoolean(UserAppSettings.FirstOrDefault((AppSettings setting) =>
                {
                    return setting.Name == "UserPriceListAdjust";
                }).Value);
            }
            set
            {
                this.SetUserSetting("UserPriceListAdjust", value);
            }
        }

        /// <summary>
        /// Unlike the other settings, this one is stored as 1 or 0. The getter is true only for the
        /// exact text 1, so a stored True reads as false, and the setter writes 1 or 0 to match.
        /// </summary>
        public bool PrintStatus
        {
            get
            {
                if (UserAppSettings == null)
                {
                    LoadUserSettings();
                }
                var print = UserAppSettings.FirstOrDefault((AppSettings setting) =>
                {
                    return setting.Name == "PrintStatus";
                });
                return UserAppSettings.FirstOrDefault((AppSettings setting) =>
                {
                    return setting.Name == "PrintStatus";
                }).Value == "1";
            }
            set
            {
                this.SetUserSetting("PrintStatus", value ? "1" : "0");
            }
        }


        public bool UserAllowMerge
        {
            get
            {
                if (UserAppSettings == null)
                {
                    LoadUserSettings();
                }
                return Convert.ToBoolean(UserAppSettings.FirstOrDefault((AppSettings setting) =>
                {
                    return setting.Name == "UserAllowMerge";
                }).Value);
            }
            set
            {
                this.SetUserSetting("UserAllowMerge", value);
            }
        }

        public bool AllowCTCIDPrinting
        {
            get
            {
                if (UserAppSettings == null)
                {
                    LoadUserSettings();
                }
                return Convert.ToBoolean(UserAppSettings.FirstOrDefault((AppSettings setting) =>
                {
                    return setting.Name == "AllowCTCIDPrinting";
                }).Value);
            }
            set
            {
                this.SetUserSetting("AllowCTCIDPrinting", value);
            }
        }

        public bool SimpleTabletMode
        {
            get
            {
                if (UserAppSettings == null)
                {
                    LoadUserSettings();
                }
                return Convert.ToBoolean(UserAppSettings.FirstOrDefault((AppSettings setting) =>
                {
                    return setting.Name == "SimpleTabletMode";
                }).Value);
            }
            set
            {
                this.SetUserSetting("SimpleTabletMode", value);
            }
        }

        #endregion

        /// <summary>
        /// Asks the manager for this user's settings with no department filter, keyed on Id.
        /// SetDbModel must run first or the lookup uses the default Id.
        /// </summary>
        private void LoadUserSettings()
        {
            this.UserAppSettings = _appSettings.GetUserSettings(userId: this.Id, departmentId: null);
        }

        /// <summary>
        /// Shared by all setters. It loads the cache if needed and finds the entry by exact name. A
        /// key absent from the user's settings throws InvalidOperationException rather than
        /// creating a row. Attach makes the context track the cached entry so the Value change is
        /// saved.
        /// </summary>
        private void SetUserSetting(string key, object value)
        {
            if (UserAppSettings == null)
            {
                this.LoadUserSettings();
            }
            var setting = UserAppSettings.FirstOrDefault((AppSettings setting) => setting.Name == key);
            if (setting == null)
            {
                throw new System.InvalidOperationException("AppSetting " + key + " is not configured as a user setting");
            }
            _ctx.AppSettings.Attach(setting);
            // value.ToString() turns a bool into True or False, which matches what
            // Convert.ToBoolean reads back; PrintStatus passes 1 or 0 strings instead.
            setting.Value = value.ToString();
            // A setting still marked Application Default loses that remark once the user stores
            // their own value.
            if (setting.Remarks == "Application Default")
            {
                setting.Remarks = string.Empty;
            }
            // Saves immediately, so every property assignment is its own SaveChanges call on the
            // shared context, and that call also writes any other pending changes tracked there.
            _ctx.SaveChanges();
        }
    }
}
