/*
 * Flat row that puts a weighing ticket's ids next to the display names of its client, hauler,
 * driver, vehicle, seller, project and department, along with its weights and price, so a list can
 * show a ticket without loading linked records. It has only auto-properties, with no navigations
 * or logic.
 */
namespace PelraRio.SQL.Databases.WeighingSystem {
    public partial class OrdersSummaryView {
        public int TicketId               { get; set; }
        public DateTime RecordCreated     { get; set; }
        public DateTime? RecordEdited     { get; set; }
        /// <summary>
        /// Nullable, so null is a third state apart from true and false, and any "not deleted" test
        /// must decide how to treat it.
        /// </summary>
        public bool? RecordDeleted        { get; set; }
        public bool Direction             { get; set; }
        public int Status                 { get; set; }
        public int TicketNumber           { get; set; }
        public string ClientName          { get; set; }
        public int? ClientID              { get; set; }
        /// <summary>
        /// A string, unlike the other ids in this row.
        /// </summary>
        public string HaulerId            { get; set; }
        public string HaulerName          { get; set; }
        public string DriverName          { get; set; }
        public string LicensePlate        { get; set; }
        public int? VehicleRefNo          { get; set; }
        public int? VehicleId             { get; set; }
        public string SellerName          { get; set; }
        public int? SellerId              { get; set; }
        public string ProjectName         { get; set; }
        public int? ProjectId             { get; set; }
        public string ProjectCode         { get; set; }
        public DateTime? DeliveryDate     { get; set; }
        public int DepartmentId           { get; set; }
        public string DepartmentName      { get; set; }
        public string Notes               { get; set; }
        /// <summary>
        /// Weights, correction and price are nullable decimals, so null stays distinct from zero.
        /// In a sum, a null operand makes the result null: for example, 12.5m + null is null.
        /// </summary>
        public decimal? GrossWeight       { get; set; }
        public decimal? NetWeight         { get; set; }
        public decimal? Correction        { get; set; }
        public decimal? NetPrice          { get; set; }
    }
}
