/*
 * Copies a credit limit row into a response object, one property per column. The Reaction value
 * keeps its CreditLimitReaction type. There is no method that turns the view back into a row.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class CreditLimitView
    {
        public CreditLimitView() { }

        /// <summary>
        /// A null row returns early, leaving Limit at 0, Reaction at the enum's zero value and the
        /// nullable supervisor warning fields null.
        /// </summary>
        public CreditLimitView(CreditLimits c)
        {
            if (c == null) { return; }

            Id = c.Id;
            RecordVersion = c.RecordVersion;
            RecordCreated = c.RecordCreated;
            RecordEdited = c.RecordEdited;
            RecordDeleted = c.RecordDeleted;
            RefNo = c.RefNo;
            Name = c.Name;
            CompanyId = c.CompanyId;
            Limit = c.Limit;
            Reaction = c.Reaction;
            Remarks = c.Remarks;
            SupervisorWarnPercent = c.SupervisorWarnPercent;
            SupervisorWarnRepeat = c.SupervisorWarnRepeat;
        }

        public int Id { get; set; }
        /// <summary>
        /// RecordVersion is shared with the source row, since array assignment copies the
        /// reference, not the bytes.
        /// </summary>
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
        public decimal? SupervisorWarnPercent { get; set; }
        public int? SupervisorWarnRepeat { get; set; }
    }
}
