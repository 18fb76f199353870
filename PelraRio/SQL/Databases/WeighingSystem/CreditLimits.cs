/*
 * Defines a named credit limit owned by a company: a decimal limit, a CreditLimitReaction value,
 * remarks and optional supervisor warning settings. Its Clients collection starts empty so clients
 * can be attached at once.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class CreditLimits
    {
        public CreditLimits()
        {
            Clients = new HashSet<Clients>();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public int CompanyId { get; set; }
        public decimal Limit { get; set; }
        public CreditLimitReaction Reaction { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// Both warning settings are nullable and independent of Limit, so either may be absent
        /// while a limit is set.
        /// </summary>
        public decimal? SupervisorWarnPercent { get; set; }
        public int? SupervisorWarnRepeat { get; set; }

        public Companies Company { get; set; }
        public ICollection<Clients> Clients { get; set; }
    }
}
