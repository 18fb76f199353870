/*
 * Holds one configuration entry keyed by a Guid, with its data and status stored as text.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class ScopeConfig
    {
        public Guid ConfigId { get; set; }
        public string ConfigData { get; set; }
        public string ScopeStatus { get; set; }
    }
}
