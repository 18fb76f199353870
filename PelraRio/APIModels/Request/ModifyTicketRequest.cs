/*
 * Holds a whole ticket as sent in a modify request. The top-level fields cover numbering, links to
 * vehicle, client, project, supplier, hauler and storage, along with their descriptive text,
 * weighing times, payment and check data, biometric and signature strings, tare and gross
 * readings, finish tracking and five custom strings. Nested under it are the OrderLines list of
 * ModifyOrderLineRequest, where each line may hold its own media, and a ticket-level Media list of
 * TicketMediaRequest. The class holds data only and has no validation attributes.
 */
namespace PelraRio.APIModels.Request
{
    public class ModifyTicketRequest
    {
        public DateTime? RecordCreated { get; set; }

        public DateTime? RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        public bool? Dfd { get; set; }

        /// <summary>
        /// DepartmentId, Status and S1DateTime are the ticket's only non-nullable fields. An
        /// omitted value becomes 0 or DateTime.MinValue rather than null, whereas S2DateTime is
        /// nullable.
        /// </summary>
        public int DepartmentId { get; set; }

        public int? DepRunningNo { get; set; }

        public int? InvoiceNo { get; set; }

        public int? ShippingNotesNo { get; set; }

        /// <summary>
        /// Related records arrive as an id set beside text fields such as RefNo, RegNo, name and
        /// addresses. The same pattern holds for vehicle, client, project, supplier and hauler, and
        /// nothing here checks that the text matches the id.
        /// </summary>
        public int? VehicleId { get; set; }

        public int? VehicleRefNo { get; set; }

        public string VehicleRegNo { get; set; }

        public int? VehicleWeightId { get; set; }

        public int? ClientId { get; set; }

        public int? ClientRefNo { get; set; }

        public string ClientName { get; set; }

        public string ClientAddress1 { get; set; }

        public string ClientAddress2 { get; set; }

        public int? ClientGroupId { get; set; }

        public int? ProjectId { get; set; }

        public int? ProjectRefNo { get; set; }

        public string ProjectName { get; set; }

        public string OrderTxt { get; set; }

        public int Status { get; set; }

        public int? ZoneId { get; set; }

        public string ZoneKm { get; set; }

        public DateTime S1DateTime { get; set; }

        public DateTime? S2DateTime { get; set; }

        /// <summary>
        /// The payment flags here and the AmountPaid, AmountTendered and AmountDispensed fields
        /// further down are independent nullable values. Nothing in this class makes them agree or
        /// sum them.
        /// </summary>
        public bool? Payment { get; set; }

        public bool? PaymentCard { get; set; }

        public bool? PaymentCheck { get; set; }

        public bool? PaymentACH { get; set; }

        public decimal? AmountPaidACH { get; set; }

        public bool? PrintPrice { get; set; }

        public bool? PrintMedia { get; set; }

        /// <summary>
        /// ExportedId, LawExportedId and TempExportedId are three separate nullable ints.
        /// </summary>
        public int? ExportedId { get; set; }

        public int? ExternalOrderId { get; set; }

        public int? ExternalOrderDetailId { get; set; }

        public int? CreditFromId { get; set; }

        public string CreditReason { get; set; }

        public string CreditApproval { get; set; }

        public string ReferenceNo { get; set; }

        public bool? IncludeTransport { get; set; }

        public DateTime? DeliveryDate { get; set; }

        public int? UserId { get; set; }

        public string Notes { get; set; }

        public string Notes2 { get; set; }

        public int? CardRefNo { get; set; }

        public string CountyNo { get; set; }

        public int? HaulierId { get; set; }

        public int? LinkedOrderId { get; set; }

        public int? TrailerId { get; set; }

        public bool? CountyManualInput { get; set; }

        public string PostCode { get; set; }

        public int? SupplierLocationId { get; set; }

        public int? SupplierId { get; set; }

        public int? SupplierRefNo { get; set; }

        public string SupplierName { get; set; }

        public string SupplierAddress1 { get; set; }

        public string SupplierAddress2 { get; set; }

        public int? SupplierProjectId { get; set; }

        public bool? AllFieldsRequired { get; set; }

        public string VehicleDriver { get; set; }

        public int? CustomerLocationId { get; set; }

        public decimal? OrderedQuantity { get; set; }

        public decimal? OrderedQuantity2 { get; set; }

        public int? StorageId { get; set; }

        public int? TransportRouteId { get; set; }

        public string TransportRouteTxt { get; set; }

        public int? ProjectTypeId { get; set; }

        /// <summary>
        /// Signature, FaceImage, Fingerprint and Fingerprint2 are strings, and each has a matching
        /// path field further down: SignaturePath, FaceImagePath, FingerPrintPath and
        /// FingerPrint2Path. The path names use a capital P in FingerPrint.
        /// </summary>
        public string Signature { get; set; }

        public string FaceImage { get; set; }

        public string Fingerprint { get; set; }

        public string Fingerprint2 { get; set; }

        public string CardTransactionDetails { get; set; }

        public int? CheckNumber { get; set; }

        public string CheckMadeTo { get; set; }

        public bool? CashMachineUsed { get; set; }

        public decimal? AmountDispensed { get; set; }

        /// <summary>
        /// TareClean and GrossSupplier each come with a timestamp and a user id, while TarePainted
        /// has no companion fields.
        /// </summary>
        public decimal? TarePainted { get; set; }

        public decimal? TareClean { get; set; }

        public DateTime? TareCleanDateTime { get; set; }

        public int? TareCleanUserId { get; set; }

        public decimal? GrossSupplier { get; set; }

        public DateTime? GrossSupplierDateTime { get; set; }

        public int? GrossSupplierUserId { get; set; }

        public string HostName { get; set; }

        public string TrailerTag { get; set; }

        public string TrailerMake { get; set; }

        public string TrailerModel { get; set; }

        public string FaceImagePath { get; set; }

        public string SignaturePath { get; set; }

        public string FingerPrintPath { get; set; }

        public string FingerPrint2Path { get; set; }

        public int? LawExportedId { get; set; }

        public int? TempExportedId { get; set; }

        public decimal? AmountPaidCheck { get; set; }

        public decimal? AmountPaidCash { get; set; }

        public DateTime? CheckIssuedDate { get; set; }

        public DateTime? IssueCheckOnDate { get; set; }

        /// <summary>
        /// The Finished and UnFinished groups each pair a nullable time with the id of the user,
        /// next to CurrentlyOpenedById.
        /// </summary>
        public DateTime? FinishedDateTime { get; set; }

        public int? FinishedById { get; set; }

        public DateTime? UnFinishedDateTime { get; set; }

        public int? UnFinishedById { get; set; }

        public int? CurrentlyOpenedById { get; set; }

        /// <summary>
        /// InvoiceNumber is a string, separate from the int? InvoiceNo near the top of the class.
        /// </summary>
        public string InvoiceNumber { get; set; }

        public string Custom1 { get; set; }

        public string Custom2 { get; set; }

        public string Custom3 { get; set; }

        public string Custom4 { get; set; }

        public string Custom5 { get; set; }

        /// <summary>
        /// Direction is bool? here, while ModifyOrderLineRequest.Direction is decimal? and
        /// ProductDirection on a line is int?.
        /// </summary>
        public bool? Direction { get; set; }

        public int? CashDrawerId { get; set; }

        public DateTime? OnHoldDate { get; set; }

        public decimal? AmountPaidCard { get; set; }

        public int? ProductLimitId { get; set; }

        public decimal? AmountTendered { get; set; }

        public string HaulerName { get; set; }

        public string HaulerAddress1 { get; set; }

        public string HaulerAddress2 { get; set; }

        public int? BatchId { get; set; }

        public bool? BypassCashDrawerUpdate { get; set; }

        public string DeclarationHw { get; set; }

        public int? SupplierDriversLicenseId { get; set; }

        public string OrderBarcode { get; set; }

        public decimal? MinimumCharge { get; set; }

        public string ProjectAddress1 { get; set; }

        public string ProjectAddress2 { get; set; }

        public string PriceStructure { get; set; }

        /// <summary>
        /// OrderLines and Media have no initializer, so both are null when the payload omits them.
        /// Each line can in turn carry its own Media list of ModifyOrderLineMediaRequest.
        /// </summary>
        public List<ModifyOrderLineRequest> OrderLines { get; set; }

        public List<TicketMediaRequest> Media { get; set; }
    }
}
