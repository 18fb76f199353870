/*
 * Request body for a new API token: a required name, an optional expiry in UTC, and optional
 * per-location permissions.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace PelraRio.Security.Models
{
    public class CreateAPITokenRequest
    {
        public List<AddLocationRequest>? IW8Locations { get; set; }
        [Required]
        public string Name { get; set; }
        public DateTime? ExpiresUTC { get; set; }
    }
}
