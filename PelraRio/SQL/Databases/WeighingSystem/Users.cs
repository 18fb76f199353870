/*
 * Holds one user account: name, password text, profile, optional default department, permission
 * flags, settings text, last web login time and contact details. It also holds the app settings,
 * order lines, profile permissions, remarks and storage history that point to the user, and the
 * constructor starts all six of those collections as empty sets.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class Users
    {
        public Users()
        {
            AppSettings = new HashSet<AppSettings>();
            // OrderLinesS1User and OrderLinesS2User are two distinct sets of the same type, each
            // for its own relation, so adding a line to one does not place it in the other.
            OrderLinesS1User = new HashSet<OrderLines>();
            OrderLinesS2User = new HashSet<OrderLines>();
            ProfilePermissions = new HashSet<ProfilePermissions>();
            RemarksHistory = new HashSet<RemarksHistory>();
            StorageHistory = new HashSet<StorageHistory>();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        /// <summary>
        /// Each permission flag is a nullable bool, so code that reads it must decide what no value
        /// means.
        /// </summary>
        public bool? AllowManualWeightEntry { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// ProfileId is a non-nullable int, so every user has a profile id, which is 0 if it was
        /// never set.
        /// </summary>
        public int ProfileId { get; set; }
        public int? DefaultDepartmentId { get; set; }
        public string WelcomeMsg { get; set; }
        public string Remarks { get; set; }
        public string Signature { get; set; }
        /// <summary>
        /// Uisettings and WebPreferences are opaque strings; nothing here parses them.
        /// </summary>
        public string Uisettings { get; set; }
        public string WebPreferences { get; set; }
        public DateTime? LastWebLogin { get; set; }
        public string Email { get; set; }
        public string SqlserverName { get; set; }
        public bool? AllowUserToFinishTickets { get; set; }
        public bool? AllowUserToReprintChecks { get; set; }
        public bool? AllowUserToViewFinishedTickets { get; set; }
        public bool? AllowManualPriceAdjustments { get; set; }
        public bool? SendPriceChangeNotification { get; set; }

        public Departments DefaultDepartment { get; set; }
        public Profiles Profile { get; set; }
        public ICollection<AppSettings> AppSettings { get; set; }
        public ICollection<OrderLines> OrderLinesS1User { get; set; }
        public ICollection<OrderLines> OrderLinesS2User { get; set; }
        public ICollection<ProfilePermissions> ProfilePermissions { get; set; }
        public ICollection<RemarksHistory> RemarksHistory { get; set; }
        public ICollection<StorageHistory> StorageHistory { get; set; }
    }
}
