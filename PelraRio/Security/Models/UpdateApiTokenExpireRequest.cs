/*
 * Request body with a new, nullable UTC expiry for an API token.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System;

namespace PelraRio.Security.Models
{
    public class UpdateAPITokenExpireRequest
    {
        public DateTime? ExpireUTC { get; set; }
    }
}
