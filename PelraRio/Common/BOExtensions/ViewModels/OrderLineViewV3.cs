/*
 * Maps an order line entity to a response view by copying each property to the view property of
 * the same name, with no conversion or calculation. OrderLineSlimViewV3 does all the work.
 * OrderLineViewV3 derives from it and only passes the entity to the base constructor, so both
 * types expose the same fields. Weights, prices, discounts, moisture readings and scale data pass
 * through as stored, and no totals are derived here.
 */
using PelraRio.SQL.Databases.WeighingSystem;
using System;

namespace PelraRio.Common.BOExtensions.ViewModels
{
    /// <summary>
    /// Adds no members of its own, so it carries exactly the slim fields.
    /// </summary>
    public class OrderLineViewV3 : OrderLineSlimViewV3
    {
        public OrderLineViewV3() { }

        /// <summary>
        /// The base constructor handles null and leaves every property at its default.
        /// </summary>
        public OrderLineViewV3(OrderLines orderLine) : base(orderLine) { }
    }

    public class OrderLineSlimViewV3
    {
        public OrderLineSlimViewV3() { }

        /// <summary>
        /// Each assignment reads one entity property and writes one view property, with no
        /// dependency between them, so their order does not matter. Nullable entity values stay
        /// null in the view rather than turning into 0.
        /// </summary>
        public OrderLineSlimViewV3(OrderLines orderLine)
        {
            if (orderLine == null)
            {
                return;
            }
            Id = orderLine.Id;
            RecordCreated = orderLine.RecordCreated;
            RecordEdited = orderLine.RecordEdited;
            RecordDeleted = orderLine.RecordDeleted;
            WheighingNo = orderLine.WheighingNo;
            OrderId = orderLine.OrderId;
            ProductId = orderLine.ProductId;
            ProductCategory = orderLine.ProductCategory;
            ProductRefNo = orderLine.ProductRefNo;
            ProductName = orderLine.ProductName;
            ProductDirection = orderLine.ProductDirection;
            // Price, discount and VAT inputs are copied unchanged. BaseAmount and
            // RoundUpBaseAmount are taken as stored on the line and are not recalculated from unit
            // price and weights.
            ProductUnitPrice = orderLine.ProductUnitPrice;
            DiscountType = orderLine.DiscountType;
            DiscountValue = orderLine.DiscountValue;
            DiscountCorrection = orderLine.DiscountCorrection;
            UnitId = orderLine.UnitId;
            CalcFormula = orderLine.CalcFormula;
            TypeOfWeighing = orderLine.TypeOfWeighing;
            // The S1 and S2 weight and time pairs are copied separately, together with
            // AdjustmentWeight. No difference or net value is computed from them here.
            S1Weight = orderLine.S1Weight;
            S1DateTime = orderLine.S1DateTime;
            S2Weight = orderLine.S2Weight;
            S2DateTime = orderLine.S2DateTime;
            AdjustmentWeight = orderLine.AdjustmentWeight;
            M3stk = orderLine.M3stk;
            Direction = orderLine.Direction;
            BaseAmount = orderLine.BaseAmount;
            Vatpercent = orderLine.Vatpercent;
            DepositFee = orderLine.DepositFee;
            RoundUpBaseAmount = orderLine.RoundUpBaseAmount;
            OrderMaxWeight = orderLine.OrderMaxWeight;
            TareUsed = orderLine.TareUsed;
            ManualS1 = orderLine.ManualS1;
            ManualS2 = orderLine.ManualS2;
            ManualUp = orderLine.ManualUp;
            IncludeTransport = orderLine.IncludeTransport;
            CarRef = orderLine.CarRef;
            DeviceName = orderLine.DeviceName;
            // CardNo, CarRef, ContainerId, VinId and StorageId are copied as plain ids. The view
            // does not load or embed the related records.
            CardNo = orderLine.CardNo;
            SupplyWeight = orderLine.SupplyWeight;
            Deviation = orderLine.Deviation;
            AddProduct = orderLine.AddProduct;
            IncludeProduct = orderLine.IncludeProduct;
            CostUnitPrice = orderLine.CostUnitPrice;
            CostPrice = orderLine.CostPrice;
            RejectedPercent = orderLine.RejectedPercent;
            HumidityPercent = orderLine.HumidityPercent;
            ImpuritiesPercent = orderLine.ImpuritiesPercent;
            Temperature = orderLine.Temperature;
            MoistureId = orderLine.MoistureId;
            MoistureDateTime = orderLine.MoistureDateTime;
            ProductCode = orderLine.ProductCode;
            // Scale identifiers and split values for S1 and S2 stay as raw strings, exactly as
            // stored on the line.
            S1ScaleId = orderLine.S1ScaleId;
            S1ScaleWid = orderLine.S1ScaleWid;
            S2ScaleId = orderLine.S2ScaleId;
            S2ScaleWid = orderLine.S2ScaleWid;
            Remarks = orderLine.Remarks;
            RecordSource = orderLine.RecordSource;
            Notes = orderLine.Notes;
            Notes2 = orderLine.Notes2;
            DuplicateBarCode = orderLine.DuplicateBarCode;
            CustomerId = orderLine.CustomerId;
            CustomerName = orderLine.CustomerName;
            ContainerId = orderLine.ContainerId;
            ContainerRegNo = orderLine.ContainerRegNo;
            HostName = orderLine.HostName;
            S1UserId = orderLine.S1UserId;
            S2UserId = orderLine.S2UserId;
            ExportedId = orderLine.ExportedId;
            VinId = orderLine.VinId;
            S1Splits = orderLine.S1Splits;
            S2Splits = orderLine.S2Splits;
            StorageId = orderLine.StorageId;
        }

        /// <summary>
        /// Id, WheighingNo, OrderId, TypeOfWeighing, DiscountCorrection and the two record
        /// timestamps are the only non-nullable fields. An empty or null-built view shows 0 or
        /// DateTime.MinValue for them, while every other field is null.
        /// </summary>
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int WheighingNo { get; set; }
        public int OrderId { get; set; }
        public int? ProductId { get; set; }
        public int? ProductCategory { get; set; }
        public int? ProductRefNo { get; set; }
        public string ProductName { get; set; }
        public int? ProductDirection { get; set; }
        public decimal? ProductUnitPrice { get; set; }
        public int? DiscountType { get; set; }
        public decimal? DiscountValue { get; set; }
        public decimal DiscountCorrection { get; set; }
        public int? UnitId { get; set; }
        public int? CalcFormula { get; set; }
        public int TypeOfWeighing { get; set; }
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
        /// <summary>
        /// ExportedId is a nullable DateTime, copied as is from the entity.
        /// </summary>
        public DateTime? ExportedId { get; set; }
        public int? VinId { get; set; }
        public string S1Splits { get; set; }
        public string S2Splits { get; set; }
        public int? StorageId { get; set; }
    }
}
