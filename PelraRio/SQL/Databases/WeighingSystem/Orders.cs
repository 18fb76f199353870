/*
 * Order header with audit and status columns, vehicle, client, project, supplier, haulier and
 * trailer details, payment flags and amounts, tare and gross readings, signature and image strings
 * with their paths, and delivery and paid statuses. Copies such as ClientName and VehicleRegNo sit
 * next to the ids and navigation properties, and as plain auto-properties none updates another.
 * The constructor readies four collections, including OrderLines and InverseLinkedOrder.
 */
using System;
using System.Collections.Generic;
using PelraRio.SQL.Attributes;
using System.ComponentModel.DataAnnotations;

namespace PelraRio.SQL.Databases.WeighingSystem;

public class Orders
{
    /// <summary>
    /// All four collections start as empty HashSets so a new order never returns null from them;
    /// Orders, OrderLineAssay and OrderLines do not override Equals, so those sets compare by
    /// reference.
    /// </summary>
    public Orders()
    {
        this.InverseLinkedOrder = new HashSet<Orders>();
        this.OrderLineAssay = new HashSet<OrderLineAssay>();
        this.OrderLines = new HashSet<OrderLines>();
        this.Payments = new HashSet<Payments>();
    }

    [DisablePatch]
    public int Id { get; set; }

    /// <summary>
    /// [Timestamp] from DataAnnotations marks RecordVersion as a row-version value used for
    /// concurrency checks; the other record classes declare RecordVersion without it.
    /// </summary>
    [Timestamp]
    public byte[] RecordVersion { get; set; }

    [DisablePatch]
    public DateTime RecordCreated { get; set; }
    public DateTime RecordEdited { get; set; }
    /// <summary>
    /// Nullable bool: a filter on RecordDeleted == true leaves out rows where it is null.
    /// </summary>
    public bool? RecordDeleted { get; set; }
    public bool? Dfd { get; set; }
    /// <summary>
    /// DepartmentId and Status are non-nullable ints, so a new order holds 0 for both until set.
    /// </summary>
    public int DepartmentId { get; set; }
    public int? DepRunningNo { get; set; }
    public int? InvoiceNo { get; set; }
    public int? ShippingNotesNo { get; set; }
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
    /// <summary>
    /// S1DateTime is a non-nullable DateTime and starts at DateTime.MinValue, while S2DateTime
    /// stays null until set.
    /// </summary>
    public DateTime S1DateTime { get; set; }
    public DateTime? S2DateTime { get; set; }
    /// <summary>
    /// Each payment method has its own nullable flag and AmountPaid column further down, and no
    /// total is kept; AmountPaidCash 40 and AmountPaidCard 60 make 100 only in code that adds them,
    /// and a null amount makes a lifted sum null.
    /// </summary>
    public bool? Payment { get; set; }
    public bool? PaymentCard { get; set; }
    public bool? PaymentCheck { get; set; }
    public bool? PaymentACH { get; set; }
    public bool? PrintPrice { get; set; }
    public bool? PrintMedia { get; set; }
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
    /// <summary>
    /// LinkedOrderId points at another Orders row through LinkedOrder, and InverseLinkedOrder is
    /// also a collection of Orders, so walking these references can lead back to the starting
    /// order; track visited ids when traversing.
    /// </summary>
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
    public string Signature { get; set; }
    public string FaceImage { get; set; }
    public string Fingerprint { get; set; }
    public string Fingerprint2 { get; set; }
    public string CardTransactionDetails { get; set; }
    public int? CheckNumber { get; set; }
    public string CheckMadeTo { get; set; }
    public bool? CashMachineUsed { get; set; }
    public decimal? AmountDispensed { get; set; }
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
    public decimal? AmountPaidACH { get; set; }
    public DateTime? CheckIssuedDate { get; set; }
    public DateTime? IssueCheckOnDate { get; set; }
    public DateTime? FinishedDateTime { get; set; }
    public int? FinishedById { get; set; }
    public DateTime? UnFinishedDateTime { get; set; }
    public int? UnFinishedById { get; set; }
    public int? CurrentlyOpenedById { get; set; }
    public string InvoiceNumber { get; set; }
    public string Custom1 { get; set; }
    public string Custom2 { get; set; }
    public string Custom3 { get; set; }
    public string Custom4 { get; set; }
    public string Custom5 { get; set; }
    public bool? Direction { get; set; }
    public int? CashDrawerId { get; set; }
    public DateTime? OnHoldDate { get; set; }
    public decimal? AmountPaidCard { get; set; }
    public decimal? AmountPaidClientBalance { get; set; }
    public bool? PaymentClientBalance { get; set; }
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
    public decimal? Surtax { get; set; }
    public decimal? ZoneUnitPrice { get; set; }
    public decimal? ZoneVATPercent { get; set; }
    /// <summary>
    /// Nullable&lt;T&gt; needs a value type, so OrderDeliveryStatuses and OrderPaymentStatus are
    /// value types and null means no status recorded; DeliveryStatus_DateTimeUTC is a separate
    /// column not set when DeliveryStatus changes.
    /// </summary>
    public OrderDeliveryStatuses? DeliveryStatus { get; set; }
    public DateTime? DeliveryStatus_DateTimeUTC { get; set; }
    public string DeliveredBy { get; set; }
    public OrderPaymentStatus? PaidStatus { get; set; }

    /// <summary>
    /// Clients types Client, CustomerLocation, Haulier, Supplier and SupplierLocation, Projects
    /// types Project and SupplierProject, and Vehicles types Vehicle and Trailer, so each role is
    /// told apart only by property name and its id.
    /// </summary>
    public virtual DriversLicenses SupplierDriversLicense { get; set; }

    public virtual ExternalOrders ExternalOrder { get; set; }

    public virtual Clients Client { get; set; }

    public virtual ClientGroups ClientGroup { get; set; }

    public virtual Clients CustomerLocation { get; set; }

    public virtual Departments Department { get; set; }

    public virtual Clients Haulier { get; set; }

    public virtual Orders LinkedOrder { get; set; }

    public virtual Projects Project { get; set; }

    public virtual ProjectTypes ProjectType { get; set; }

    public virtual ProductLimits ProductLimit { get; set; }

    public virtual Storages Storage { get; set; }

    public virtual Clients Supplier { get; set; }

    public virtual Clients SupplierLocation { get; set; }

    public virtual Projects SupplierProject { get; set; }

    public virtual Vehicles Trailer { get; set; }

    public virtual TransportRoutes TransportRoute { get; set; }

    public virtual Vehicles Vehicle { get; set; }

    public virtual VehicleWeights VehicleWeight { get; set; }

    public virtual TransportZones Zone { get; set; }

    /// <summary>
    /// User is the only navigation property here not marked virtual, so a derived type cannot
    /// override it as it can the others.
    /// </summary>
    public Users User { get; set; }

    public virtual ICollection<Orders> InverseLinkedOrder { get; set; }

    public virtual ICollection<OrderLineAssay> OrderLineAssay { get; set; }

    public virtual ICollection<OrderLines> OrderLines { get; set; }

    public virtual ICollection<Payments> Payments { get; set; }
}
