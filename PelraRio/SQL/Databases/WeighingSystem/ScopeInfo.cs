/*
 * Holds one scope entry: a local int id, a Guid id, a name, three byte array values, an optional
 * config Guid and a restore count.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class ScopeInfo
    {
        public int ScopeLocalId { get; set; }
        public Guid ScopeId { get; set; }
        public string SyncScopeName { get; set; }
        public byte[] ScopeSyncKnowledge { get; set; }
        public byte[] ScopeTombstoneCleanupKnowledge { get; set; }
        public byte[] ScopeTimestamp { get; set; }
        /// <summary>
        /// This is a nullable Guid with no navigation property, so nothing here ties it to a
        /// ScopeConfig row.
        /// </summary>
        public Guid? ScopeConfigId { get; set; }
        public int ScopeRestoreCount { get; set; }
        public string ScopeUserComment { get; set; }
    }
}
