/*
 * Builds the full product response from a Products record. It copies the product's columns one to
 * one with no calculation, and takes UnitName from the related unit or else from the product's own
 * UnitName. PriceListDetailView and ProductRestrictionView build their nested Product through this
 * constructor, so a field added here also appears in those responses.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class ProductView
    {
        public ProductView() { }

        /// <summary>
        /// A null product gives an empty view with Id 0. UnitName comes from the unit when it was
        /// loaded with the product.
        /// </summary>
        public ProductView(Products? p)
        {
            // The early return leaves UnitId, Category, UnitPrice and CostPrice at zero as well as
            // Id, so callers should check Id before using the prices of an empty view.
            if (p == null)
                return;
            this.Id = p.Id;
            this.RecordVersion = p.RecordVersion;
            this.RecordCreated = p.RecordCreated;
            this.RecordEdited = p.RecordEdited;
            this.RecordDeleted = p.RecordDeleted;
            this.RefNo = p.RefNo;
            this.Name = p.Name;
            this.Category = p.Category;
            this.CompanyId = p.CompanyId;
            this.ProductGroupId = p.ProductGroupId;
            this.ProductTypeId = p.ProductTypeId;
            // UnitId and Unit2Id are copied as ids only; the unit's name is resolved separately at
            // the end.
            this.UnitId = p.UnitId;
            this.Unit2Id = p.Unit2Id;
            // UnitPrice is the product's own stored price; no price list is applied here, unlike
            // ProductSearchView, whose UnitPrice may be replaced.
            this.UnitPrice = p.UnitPrice;
            this.MinTotalPrice = p.MinTotalPrice;
            this.M3price = p.M3price;
            this.VolumeFactor = p.VolumeFactor;
            this.CostPrice = p.CostPrice;
            this.Vatpercent = p.Vatpercent;
            this.Direction = p.Direction;
            this.TaxExcise = p.TaxExcise;
            this.CalcFormulaId = p.CalcFormulaId;
            this.Printer = p.Printer;
            this.LastBackup = p.LastBackup;
            this.AccountNo = p.AccountNo;
            this.UseCarRef = p.UseCarRef;
            // The validity window is copied as stored: dates as DateTime, times as strings and
            // days as an int. Nothing here parses the time strings or compares the window with the
            // current date.
            this.ValidFromDate = p.ValidFromDate;
            this.ValidToDate = p.ValidToDate;
            this.ValidFromTime = p.ValidFromTime;
            this.ValidToTime = p.ValidToTime;
            this.ValidDays = p.ValidDays;
            // The add, include and auto-add flags are copied as nullable bools, so null and false
            // stay distinct for callers.
            this.AddProduct = p.AddProduct;
            this.IncludeProduct = p.IncludeProduct;
            this.AutoAddProduct = p.AutoAddProduct;
            this.TransportCode = p.TransportCode;
            this.UseWholesale = p.UseWholesale;
            this.PriceThreshold = p.PriceThreshold;
            this.AdjustPriceByAmount = p.AdjustPriceByAmount;
            // The three Qb account names and AccountNo are copied as free text.
            this.Qbcogsaccount = p.Qbcogsaccount;
            this.QbincomeAccount = p.QbincomeAccount;
            this.QbassetAccount = p.QbassetAccount;
            this.Remarks = p.Remarks;
            this.CostUnitPrice = p.CostUnitPrice;
            this.Recipe = p.Recipe;
            this.HumidityPercent = p.HumidityPercent;
            this.ImpuritiesPercent = p.ImpuritiesPercent;
            this.Exportable = p.Exportable;
            // Whatever ProductImage holds is copied into every response that embeds this view,
            // including each price list detail and each product restriction.
            this.ProductImagePath = p.ProductImagePath;
            this.ProductImage = p.ProductImage;
            // InventoryAmount, AverageCost and AveragePrice are the stored values; the view does
            // not recompute them.
            this.InventoryAmount = p.InventoryAmount;
            this.AverageCost = p.AverageCost;
            this.AveragePrice = p.AveragePrice;
            this.EnableVin = p.EnableVin;
            this.AutoAddBySchedule = p.AutoAddBySchedule;
            this.PriceOnSecondUnit = p.PriceOnSecondUnit;
            this.InventoryProduct = p.InventoryProduct;
            this.PrintTicket = p.PrintTicket;
            // LbsperBushel, BaseMoisture and ShrinkFactor are passed through unchanged.
            this.LbsperBushel = p.LbsperBushel;
            this.BaseMoisture = p.BaseMoisture;
            this.ShrinkFactor = p.ShrinkFactor;
            this.WasteCode = p.WasteCode;
            this.Code = p.Code;
            this.Cemark = p.Cemark;
            // The unit's name wins when Unit is present; when Unit is null, the product's own
            // UnitName is used, and if both are null UnitName stays null. For example, a product
            // read without its unit but with a stored UnitName still shows that name.
            this.UnitName = p.Unit?.Name ?? p.UnitName;
            // TaxExempt has no tie to the unit lookup above, so the order of these two lines does
            // not matter.
            this.TaxExempt = p.TaxExempt;
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public int Category { get; set; }
        public int CompanyId { get; set; }
        public int? ProductGroupId { get; set; }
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
        public string Qbcogsaccount { get; set; }
        public string QbincomeAccount { get; set; }
        public string QbassetAccount { get; set; }
        public string Remarks { get; set; }
        public decimal? CostUnitPrice { get; set; }
        public string Recipe { get; set; }
        public decimal? HumidityPercent { get; set; }
        public decimal? ImpuritiesPercent { get; set; }
        public bool? Exportable { get; set; }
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
