/*
 * Describes table-level access: a role has a default permission value and per-table overrides, and
 * each override may carry column filters that list allowed and denied values.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System.Collections.Generic;

namespace PelraRio.Security.Models
{
    public class AccessFilters
    {
        public AccessFilters() { }
        public AccessFilters(string col, object[] allowedValues, object[] denyValues = null)
        {
            // denyValues defaults to null, so a filter built with only allowed values has no
            // denied list.
            Column = col; AllowedValues = allowedValues; DeniedValues = denyValues;
        }
        public string Column { get; set; }
        public object[] AllowedValues { get; set; }
        public object[] DeniedValues { get; set; }
    }


    public class TablePermissions
    {
        public TablePermissions() { }
        /// <summary>
        /// Stores the AuthTablePermissions value cast to int; this constructor leaves Filters null.
        /// </summary>
        public TablePermissions(string tableName, AuthTablePermissions permissions) { TableName = tableName; Permissions = (int)permissions; }
        public string TableName { get; set; }
        public int Permissions { get; set; }
        public List<AccessFilters> Filters { get; set; }
    }

    public class AccountRole
    {
        public string PermissionName { get; set; }
        public int DefaultPermission { get; set; }
        public List<TablePermissions> TableOverrides { get; set; }
    }
}
