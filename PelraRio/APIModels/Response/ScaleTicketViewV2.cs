/*
 * Builds the v2 API response for a scale ticket from an Orders entity. The constructor assigns
 * each scalar column of the order to the matching property and derives a PDF file name from the
 * ticket Id. It then wraps whichever related records are loaded on the entity (customer and
 * supplier locations, user, order lines, project) in their own view types. Related records that
 * are null on the entity stay null here, so what appears nested in the response depends on what
 * the caller loaded before constructing this view.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// Response schema for a scale ticket when using api/v2/ScaleTicketController
    /// </summary>
    public class ScaleTicketViewV2
    {
        /// <summary>
        /// Leaves every property at its default: Id 0, the non-nullable DateTime values at
        /// DateTime.MinValue, Status 0, and all references and nullable values null. The object can
        /// then be filled property by property through the public setters.
        /// </summary>
        public ScaleTicketViewV2() { }

        /// <summary>
        /// Maps one order into the view. Step order matters only for FileName, which reads this.Id
        /// and so must come after Id is assigned. The nested views are built last and depend only
        /// on the entity's navigation properties, not on anything assigned above.
        /// </summary>
        public ScaleTicketViewV2(Orders o)
        {
            // A null order produces the same empty object as the parameterless constructor.
            // FileName is not set in that case, so it stays null rather than becoming
            // "Ticket_0.pdf".
            if (o is null)
            {
                return;
            }
            //Map all our properties
            this.Id = o.Id;
            this.RecordCreated = o.RecordCreated;
            this.RecordEdited = o.RecordEdited;
            this.RecordDeleted = o.RecordDeleted;
            this.Dfd = o.Dfd;
            this.DepartmentId = o.DepartmentId;
            this.DepRunningNo = o.DepRunningNo;
            this.InvoiceNo = o.InvoiceNo;
            this.ShippingNotesNo = o.ShippingNotesNo;
            this.VehicleId = o.VehicleId;
            this.VehicleRefNo = o.VehicleRefNo;
            this.VehicleRegNo = o.VehicleRegNo;
            this.VehicleWeightId = o.VehicleWeightId;
            this.ClientId = o.ClientId;
            this.ClientRefNo = o.ClientRefNo;
            this.ClientName = o.ClientName;
            this.ClientAddress1 = o.ClientAddress1;
            this.ClientAddress2 = o.ClientAddress2;
            this.ClientGroupId = o.ClientGroupId;
            this.ProjectId = o.ProjectId;
            this.ProjectRefNo = o.ProjectRefNo;
            this.ProjectName = o.ProjectName;
            this.OrderTxt = o.OrderTxt;
            this.Status = o.Status;
            this.ZoneId = o.ZoneId;
            this.ZoneKm = o.ZoneKm;
            this.S1DateTime = o.S1DateTime;
            this.S2DateTime = o.S2DateTime;
            this.Payment = o.Payment;
            this.PaymentCard = o.PaymentCard;
            this.PaymentCheck = o.PaymentCheck;
            this.PrintPrice = o.PrintPrice;
            this.PrintMedia = o.PrintMedia;
            this.ExportedId = o.ExportedId;
            this.ExternalOrderId = o.ExternalOrderId;
            this.ExternalOrderDetailId = o.ExternalOrderDetailId;
            this.CreditFromId = o.CreditFromId;
            this.CreditReason = o.CreditReason;
            this.CreditApproval = o.CreditApproval;
            this.ReferenceNo = o.ReferenceNo;
            this.IncludeTransport = o.IncludeTransport;
            this.DeliveryDate = o.DeliveryDate;
            this.UserId = o.UserId;
            this.Notes = o.Notes;
            this.Notes2 = o.Notes2;
            this.CardRefNo = o.CardRefNo;
            this.CountyNo = o.CountyNo;
            this.HaulierId = o.HaulierId;
            this.LinkedOrderId = o.LinkedOrderId;
            this.TrailerId = o.TrailerId;
            this.CountyManualInput = o.CountyManualInput;
            this.PostCode = o.PostCode;
            this.SupplierLocationId = o.SupplierLocationId;
            this.SupplierId = o.SupplierId;
            this.SupplierRefNo = o.SupplierRefNo;
            this.SupplierName = o.SupplierName;
            this.SupplierAddress1 = o.SupplierAddress1;
            this.SupplierAddress2 = o.SupplierAddress2;
            this.SupplierProjectId = o.SupplierProjectId;
            this.AllFieldsRequired = o.AllFieldsRequired;
            this.VehicleDriver = o.VehicleDriver;
            this.CustomerLocationId = o.CustomerLocationId;
            this.OrderedQuantity = o.OrderedQuantity;
            this.OrderedQuantity2 = o.OrderedQuantity2;
            this.StorageId = o.StorageId;
            this.TransportRouteId = o.TransportRouteId;
            this.TransportRouteTxt = o.TransportRouteTxt;
            this.ProjectTypeId = o.ProjectTypeId;
            // Signature, face image and fingerprint strings are assigned exactly as they are held
            // on the order, next to the separate path properties further down; no conversion or
            // lookup happens here.
            this.Signature = o.Signature;
            this.FaceImage = o.FaceImage;
            this.Fingerprint = o.Fingerprint;
            this.Fingerprint2 = o.Fingerprint2;
            this.CardTransactionDetails = o.CardTransactionDetails;
            this.CheckNumber = o.CheckNumber;
            this.CheckMadeTo = o.CheckMadeTo;
            this.CashMachineUsed = o.CashMachineUsed;
            this.AmountDispensed = o.AmountDispensed;
            this.TarePainted = o.TarePainted;
            this.TareClean = o.TareClean;
            this.TareCleanDateTime = o.TareCleanDateTime;
            this.TareCleanUserId = o.TareCleanUserId;
            this.GrossSupplier = o.GrossSupplier;
            this.GrossSupplierDateTime = o.GrossSupplierDateTime;
            this.GrossSupplierUserId = o.GrossSupplierUserId;
            this.HostName = o.HostName;
            this.TrailerTag = o.TrailerTag;
            this.TrailerMake = o.TrailerMake;
            this.TrailerModel = o.TrailerModel;
            this.FaceImagePath = o.FaceImagePath;
            this.SignaturePath = o.SignaturePath;
            this.FingerPrintPath = o.FingerPrintPath;
            this.FingerPrint2Path = o.FingerPrint2Path;
            this.LawExportedId = o.LawExportedId;
            this.TempExportedId = o.TempExportedId;
            this.AmountPaidCheck = o.AmountPaidCheck;
            this.AmountPaidCash = o.AmountPaidCash;
            this.CheckIssuedDate = o.CheckIssuedDate;
            this.IssueCheckOnDate = o.IssueCheckOnDate;
            this.FinishedDateTime = o.FinishedDateTime;
            this.FinishedById = o.FinishedById;
            this.UnFinishedDateTime = o.UnFinishedDateTime;
            this.UnFinishedById = o.UnFinishedById;
            this.CurrentlyOpenedById = o.CurrentlyOpenedById;
            this.InvoiceNumber = o.InvoiceNumber;
            this.Custom1 = o.Custom1;
            this.Custom2 = o.Custom2;
            this.Custom3 = o.Custom3;
            this.Custom4 = o.Custom4;
            this.Custom5 = o.Custom5;
            this.Direction = o.Direction;
            this.CashDrawerId = o.CashDrawerId;
            this.OnHoldDate = o.OnHoldDate;
            this.AmountPaidCard = o.AmountPaidCard;
            this.ProductLimitId = o.ProductLimitId;
            this.AmountTendered = o.AmountTendered;
            this.HaulerName = o.HaulerName;
            this.HaulerAddress1 = o.HaulerAddress1;
            this.HaulerAddress2 = o.HaulerAddress2;
            this.BatchId = o.BatchId;
            this.BypassCashDrawerUpdate = o.BypassCashDrawerUpdate;
            this.DeclarationHw = o.DeclarationHw;
            this.SupplierDriversLicenseId = o.SupplierDriversLicenseId;
            this.OrderBarcode = o.OrderBarcode;
            this.MinimumCharge = o.MinimumCharge;
            this.DeliveryStatus = o.DeliveryStatus;
            // The UTC suffix is part of the property name only; the DateTime value is assigned as
            // it is and its Kind is not changed here.
            this.DeliveryStatus_DateTimeUTC = o.DeliveryStatus_DateTimeUTC;
            this.DeliveredBy = o.DeliveredBy;
            // FileName is derived, not read from the order: with Id 1234 the interpolation gives
            // "Ticket_1234.pdf". It is computed once here, so setting Id later through its setter
            // does not update FileName.
            this.FileName = $"Ticket_{this.Id}.pdf";

            // Each related record is wrapped only when it was loaded on the entity. A null
            // navigation leaves the matching view property null even when its key, such as
            // CustomerLocationId, has a value; no Id-only stub is built.
            if (o.CustomerLocation is not null)
                this.CustomerLocation = new ClientSlimViewV2(o.CustomerLocation);

            // The supplier location uses the same slim client view type as the customer location,
            // so both nested objects expose the same set of fields.
            if (o.SupplierLocation is not null)
                this.SupplierLocation = new ClientSlimViewV2(o.SupplierLocation);

            // The user is wrapped in the full UserView, which carries the profile name, Allow
            // flags and settings from the Users entity, rather than the smaller UserSlimView.
            if (o.User is not null)
                this.User = new UserView(o.User);

            // A null OrderLines collection stays null, while a loaded but empty collection becomes
            // an empty list, so the two cases stay distinguishable in the response.
            if (o.OrderLines is not null)
            {
                this.OrderLines = new List<OrderLineViewV2>();
                // Lines are converted in the collection's enumeration order, giving exactly one
                // OrderLineViewV2 per order line; an order with three lines yields a list of three
                // views.
                foreach (OrderLines d in o.OrderLines)
                {
                    this.OrderLines.Add(new OrderLineViewV2(d));
                }
            }

            // The project is wrapped last; like the other navigations it stays null when not
            // loaded, whatever ProjectId holds.
            if (o.Project is not null)
                this.Project = new ProjectSlimViewV2(o.Project);
        }


        /// <summary>
        /// Id is the order's key and the only value FileName is built from.
        /// </summary>
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        /// <summary>
        /// RecordDeleted and Dfd are nullable booleans assigned directly, so null, false and true
        /// all reach the response unchanged.
        /// </summary>
        public bool? RecordDeleted { get; set; }
        public bool? Dfd { get; set; }
        public int DepartmentId { get; set; }
        public int? DepRunningNo { get; set; }
        public int? InvoiceNo { get; set; }
        public int? ShippingNotesNo { get; set; }
        public int? VehicleId { get; set; }
        public int? VehicleRefNo { get; set; }
        public string? VehicleRegNo { get; set; }
        public int? VehicleWeightId { get; set; }
        public int? ClientId { get; set; }
        public int? ClientRefNo { get; set; }
        public string? ClientName { get; set; }
        public string? ClientAddress1 { get; set; }
        public string? ClientAddress2 { get; set; }
        public int? ClientGroupId { get; set; }
        public int? ProjectId { get; set; }
        public int? ProjectRefNo { get; set; }
        public string? ProjectName { get; set; }
        public string? OrderTxt { get; set; }
        /// <summary>
        /// Status is a plain int assigned unchanged; this class attaches no meaning to its values.
        /// </summary>
        public int Status { get; set; }
        public int? ZoneId { get; set; }
        public string? ZoneKm { get; set; }
        /// <summary>
        /// S1DateTime is non-nullable while S2DateTime is nullable, so a ticket can carry a first
        /// timestamp with no second one.
        /// </summary>
        public DateTime S1DateTime { get; set; }
        public DateTime? S2DateTime { get; set; }
        public bool? Payment { get; set; }
        public bool? PaymentCard { get; set; }
        public bool? PaymentCheck { get; set; }
        public bool? PrintPrice { get; set; }
        public bool? PrintMedia { get; set; }
        public int? ExportedId { get; set; }
        public int? ExternalOrderId { get; set; }
        public int? ExternalOrderDetailId { get; set; }
        public int? CreditFromId { get; set; }
        public string? CreditReason { get; set; }
        public string? CreditApproval { get; set; }
        public string? ReferenceNo { get; set; }
        public bool? IncludeTransport { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public int? UserId { get; set; }
        public string? Notes { get; set; }
        public string? Notes2 { get; set; }
        public int? CardRefNo { get; set; }
        public string? CountyNo { get; set; }
        public int? HaulierId { get; set; }
        public int? LinkedOrderId { get; set; }
        public int? TrailerId { get; set; }
        public bool? CountyManualInput { get; set; }
        public string? PostCode { get; set; }
        public int? SupplierLocationId { get; set; }
        public int? SupplierId { get; set; }
        public int? SupplierRefNo { get; set; }
        public string? SupplierName { get; set; }
        public string? SupplierAddress1 { get; set; }
        public string? SupplierAddress2 { get; set; }
        public int? SupplierProjectId { get; set; }
        public bool? AllFieldsRequired { get; set; }
        public string? VehicleDriver { get; set; }
        public int? CustomerLocationId { get; set; }
        /// <summary>
        /// Ordered quantities are nullable decimals passed through as they are; no unit conversion
        /// or rounding happens in this view.
        /// </summary>
        public decimal? OrderedQuantity { get; set; }
        public decimal? OrderedQuantity2 { get; set; }
        public int? StorageId { get; set; }
        public int? TransportRouteId { get; set; }
        public string? TransportRouteTxt { get; set; }
        public int? ProjectTypeId { get; set; }
        public string? Signature { get; set; }
        public string? FaceImage { get; set; }
        public string? Fingerprint { get; set; }
        public string? Fingerprint2 { get; set; }
        public string? CardTransactionDetails { get; set; }
        public int? CheckNumber { get; set; }
        public string? CheckMadeTo { get; set; }
        public bool? CashMachineUsed { get; set; }
        public decimal? AmountDispensed { get; set; }
        public decimal? TarePainted { get; set; }
        public decimal? TareClean { get; set; }
        public DateTime? TareCleanDateTime { get; set; }
        public int? TareCleanUserId { get; set; }
        public decimal? GrossSupplier { get; set; }
        public DateTime? GrossSupplierDateTime { get; set; }
        public int? GrossSupplierUserId { get; set; }
        public string? HostName { get; set; }
        public string? TrailerTag { get; set; }
        public string? TrailerMake { get; set; }
        public string? TrailerModel { get; set; }
        public string? FaceImagePath { get; set; }
        public string? SignaturePath { get; set; }
        public string? FingerPrintPath { get; set; }
        public string? FingerPrint2Path { get; set; }
        public int? LawExportedId { get; set; }
        public int? TempExportedId { get; set; }
        /// <summary>
        /// The check, cash and card amounts and AmountTendered are separate nullable decimals; the
        /// view neither totals nor reconciles them.
        /// </summary>
        public decimal? AmountPaidCheck { get; set; }
        public decimal? AmountPaidCash { get; set; }
        public DateTime? CheckIssuedDate { get; set; }
        public DateTime? IssueCheckOnDate { get; set; }
        public DateTime? FinishedDateTime { get; set; }
        public int? FinishedById { get; set; }
        public DateTime? UnFinishedDateTime { get; set; }
        public int? UnFinishedById { get; set; }
        public int? CurrentlyOpenedById { get; set; }
        public string? InvoiceNumber { get; set; }
        public string? Custom1 { get; set; }
        public string? Custom2 { get; set; }
        public string? Custom3 { get; set; }
        public string? Custom4 { get; set; }
        public string? Custom5 { get; set; }
        public bool? Direction { get; set; }
        public int? CashDrawerId { get; set; }
        public DateTime? OnHoldDate { get; set; }
        public decimal? AmountPaidCard { get; set; }
        public int? ProductLimitId { get; set; }
        public decimal? AmountTendered { get; set; }
        public string? HaulerName { get; set; }
        public string? HaulerAddress1 { get; set; }
        public string? HaulerAddress2 { get; set; }
        public int? BatchId { get; set; }
        public bool? BypassCashDrawerUpdate { get; set; }
        public string? DeclarationHw { get; set; }
        public int? SupplierDriversLicenseId { get; set; }
        public string? OrderBarcode { get; set; }
        public decimal? MinimumCharge { get; set; }
        public string? FileName { get; set; }
        /// <summary>
        /// DeliveryStatus keeps the entity's enum type; this class sets no text form for it.
        /// </summary>
        public OrderDeliveryStatuses? DeliveryStatus { get; set; }
        public DateTime? DeliveryStatus_DateTimeUTC { get; set; }
        public string? DeliveredBy { get; set; }

        public ClientSlimViewV2? CustomerLocation { get; set; }
        public ClientSlimViewV2? SupplierLocation { get; set; }
        public UserView? User { get; set; }
        /// <summary>
        /// Declared as ICollection but filled with a List by the constructor; null means the
        /// order's lines were not loaded.
        /// </summary>
        public ICollection<OrderLineViewV2>? OrderLines { get; set; }
        public ProjectSlimViewV2? Project { get; set; }
    }
}
