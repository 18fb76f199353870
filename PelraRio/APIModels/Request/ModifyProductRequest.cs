/*
 * Holds the fields of one product as sent in a modify request: identity, units and prices, tax and
 * accounting strings, validity window, inventory figures, quality values and several behaviour
 * flags. The class holds data only, with no validation attributes and no logic. Most fields are
 * nullable, so a receiver can tell an omitted value from a given one, but the plain value-type
 * fields noted below cannot make that distinction.
 */
namespace PelraRio.APIModels.Request
{
    public class ModifyProductRequest
    {
        public int? Id { get; set; }

        /// <summary>
        /// Here RecordCreated and RecordEdited are plain DateTime, unlike the nullable record
        /// timestamps on the other requests. An omitted value therefore arrives as
        /// DateTime.MinValue rather than null.
        /// </summary>
        public DateTime RecordCreated { get; set; }

        public DateTime RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        /// <summary>
        /// RefNo, Category, UnitId, UnitPrice and CostPrice are non-nullable, so each becomes 0
        /// when absent from the payload.
        /// </summary>
        public int RefNo { get; set; }

        public string Name { get; set; }

        public int Category { get; set; }

        public int? CompanyId { get; set; }

        public int? ProductGroupId { get; set; }

        public int? ProductGroupRefNo { get; set; }

        public int? ProductTypeId { get; set; }

        public int UnitId { get; set; }

        public int? Unit2Id { get; set; }

        public decimal UnitPrice { get; set; }

        public decimal? MinTotalPrice { get; set; }

        public decimal? M3price { get; set; }

        public decimal? VolumeFactor { get; set; }

        public decimal CostPrice { get; set; }

        public decimal? Vatpercent { get; set; }

        public int? Direction { get; set; }

        public decimal? TaxExcise { get; set; }

        public int? CalcFormulaId { get; set; }

        public string Printer { get; set; }

        public DateTime? LastBackup { get; set; }

        public string AccountNo { get; set; }

        public bool? UseCarRef { get; set; }

        /// <summary>
        /// The validity window stores dates as DateTime? and keeps times as separate strings, with
        /// ValidDays as an int?. ModifyPriceListRequest and both vehicle requests carry the same
        /// five fields with the same types.
        /// </summary>
        public DateTime? ValidFromDate { get; set; }

        public DateTime? ValidToDate { get; set; }

        public string ValidFromTime { get; set; }

        public string ValidToTime { get; set; }

        public int? ValidDays { get; set; }

        public bool? AddProduct { get; set; }

        public bool? IncludeProduct { get; set; }

        public bool? AutoAddProduct { get; set; }

        public int? TransportCode { get; set; }

        public bool? UseWholesale { get; set; }

        public decimal? PriceThreshold { get; set; }

        public decimal? AdjustPriceByAmount { get; set; }

        /// <summary>
        /// The three Qb account fields are plain strings with no length or format check here.
        /// </summary>
        public string Qbcogsaccount { get; set; }

        public string QbincomeAccount { get; set; }

        public string QbassetAccount { get; set; }

        public string Remarks { get; set; }

        public decimal? CostUnitPrice { get; set; }

        public string Recipe { get; set; }

        public decimal? HumidityPercent { get; set; }

        public decimal? ImpuritiesPercent { get; set; }

        public bool? Exportable { get; set; }

        /// <summary>
        /// ProductImagePath and ProductImage are both strings. Nothing in this class requires one
        /// or the other, and both may be null.
        /// </summary>
        public string ProductImagePath { get; set; }

        public string ProductImage { get; set; }

        public decimal? InventoryAmount { get; set; }

        public decimal? AverageCost { get; set; }

        public decimal? AveragePrice { get; set; }

        public bool? EnableVin { get; set; }

        public bool? AutoAddBySchedule { get; set; }

        public bool? PriceOnSecondUnit { get; set; }

        public bool? InventoryProduct { get; set; }

        public bool? PrintTicket { get; set; }

        public decimal? LbsperBushel { get; set; }

        public decimal? BaseMoisture { get; set; }

        public decimal? ShrinkFactor { get; set; }

        public string WasteCode { get; set; }

        public string Code { get; set; }

        public bool? Cemark { get; set; }

        public string UnitName { get; set; }

        public bool? TaxExempt { get; set; }
    }
}
