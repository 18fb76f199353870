/*
 * A transport product for a project, with a unit price and amount, optionally tied to a
 * department, a product and an external order.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class ProjectsTransportProducts
    {
        public int Id                   { get; set; }
        public byte[] RecordVersion     { get; set; }
        public DateTime RecordCreated  { get; set; }
        public DateTime RecordEdited   { get; set; }
        public bool? RecordDeleted      { get; set; }
        /// <summary>
        /// All link ids are nullable, so any navigation below may be null.
        /// </summary>
        public int? ProjectId           { get; set; }
        public int? DepartmentId        { get; set; }
        public int? ProductId           { get; set; }
        /// <summary>
        /// Non-nullable decimals default to 0, so an unset price or amount reads as zero, not as
        /// missing.
        /// </summary>
        public decimal UnitPrice        { get; set; }
        public bool? IncludeTransport   { get; set; }
        public int? ExternalOrderId     { get; set; }
        public decimal Amount           { get; set; }

        public Departments Department   { get; set; }
        public ExternalOrders ExternalOrder { get; set; }
        public Products Product         { get; set; }
        public Projects Project         { get; set; }
    }
}
