/*
 * Holds the values of one order line as sent in a modify request: product and pricing data,
 * discount inputs, two weighing groups, quality percentages, cost figures and an optional Media
 * list. Instances sit inside ModifyTicketRequest.OrderLines, so one ticket request can carry many
 * lines, and each line can carry its own media items. The class runs no logic: it computes no
 * totals, checks no ranges and has no validation attributes.
 */
namespace PelraRio.APIModels.Request
{
    public class ModifyOrderLineRequest
    {
        /// <summary>
        /// Nullable, so a line can be sent without an id.
        /// </summary>
        public int? OrderLineId { get; set; }

        public DateTime? RecordCreated { get; set; }

        public DateTime? RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        /// <summary>
        /// WheighingNo is one of only three non-nullable values on a line, with DiscountCorrection
        /// and TypeOfWeighing. When a payload leaves one out, it stays 0, so an omitted value
        /// cannot be told apart from an explicit zero.
        /// </summary>
        public int WheighingNo { get; set; }

        public int? ProductId { get; set; }

        public int? ProductCategory { get; set; }

        public int? ProductRefNo { get; set; }

        public int? ProductDirection { get; set; }

        /// <summary>
        /// ProductUnitPrice, DiscountType, DiscountValue and the non-nullable DiscountCorrection
        /// are kept as separate inputs. Nothing in this class combines them into an amount.
        /// </summary>
        public decimal? ProductUnitPrice { get; set; }

        public int? DiscountType { get; set; }

        public decimal? DiscountValue { get; set; }

        public decimal DiscountCorrection { get; set; }

        public int? UnitId { get; set; }

        public int? CalcFormula { get; set; }

        public int TypeOfWeighing { get; set; }

        /// <summary>
        /// The S1 and S2 groups mirror each other field for field: a weight and a timestamp here,
        /// then the ManualS1/ManualS2 flags, the scale id and wid strings, the user ids and the
        /// splits strings further down.
        /// </summary>
        public decimal? S1Weight { get; set; }

        public DateTime? S1DateTime { get; set; }

        public decimal? S2Weight { get; set; }

        public DateTime? S2DateTime { get; set; }

        public decimal? AdjustmentWeight { get; set; }

        public decimal? M3stk { get; set; }

        public decimal? Direction { get; set; }

        public decimal? BaseAmount { get; set; }

        public decimal? Vatpercent { get; set; }

        public decimal? DepositFee { get; set; }

        public decimal? RoundUpBaseAmount { get; set; }

        public decimal? OrderMaxWeight { get; set; }

        public bool? TareUsed { get; set; }

        public bool? ManualS1 { get; set; }

        public bool? ManualS2 { get; set; }

        public bool? ManualUp { get; set; }

        public bool? IncludeTransport { get; set; }

        public int? CarRef { get; set; }

        public string DeviceName { get; set; }

        public int? CardNo { get; set; }

        public decimal? SupplyWeight { get; set; }

        public decimal? Deviation { get; set; }

        public bool? AddProduct { get; set; }

        public bool? IncludeProduct { get; set; }

        public decimal? CostUnitPrice { get; set; }

        public decimal? CostPrice { get; set; }

        /// <summary>
        /// RejectedPercent, HumidityPercent and ImpuritiesPercent carry no range attribute, so any
        /// decimal value is accepted as sent.
        /// </summary>
        public decimal? RejectedPercent { get; set; }

        public decimal? HumidityPercent { get; set; }

        public decimal? ImpuritiesPercent { get; set; }

        public decimal? Temperature { get; set; }

        public string MoistureId { get; set; }

        public DateTime? MoistureDateTime { get; set; }

        public string ProductCode { get; set; }

        public string S1ScaleId { get; set; }

        public string S1ScaleWid { get; set; }

        public string S2ScaleId { get; set; }

        public string S2ScaleWid { get; set; }

        public string Remarks { get; set; }

        public string RecordSource { get; set; }

        public string Notes { get; set; }

        public string Notes2 { get; set; }

        public bool? DuplicateBarCode { get; set; }

        public int? CustomerId { get; set; }

        public string CustomerName { get; set; }

        public int? ContainerId { get; set; }

        public string ContainerRegNo { get; set; }

        public string HostName { get; set; }

        public int? S1UserId { get; set; }

        public int? S2UserId { get; set; }

        public DateTime? ExportedId { get; set; }

        public int? VinId { get; set; }

        public string S1Splits { get; set; }

        public string S2Splits { get; set; }

        public int? StorageId { get; set; }

        public int? ChosenUnitId { get; set; }

        public int? PricingMethod { get; set; }

        /// <summary>
        /// Has no initializer, so Media is null unless the payload or the caller fills it. Code
        /// that reads it must handle null as well as an empty list.
        /// </summary>
        public List<ModifyOrderLineMediaRequest> Media { get; set; }
    }
}
