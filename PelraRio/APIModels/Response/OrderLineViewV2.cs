/*
 * Builds the full order-line response from an OrderLines entity by copying each mapped column into
 * a property of the same name as a plain assignment, with no rounding, clamping or derived values.
 * Weights, prices, percentages and timestamps therefore reach the caller exactly as the entity
 * holds them. The property set equals OrderLineView's minus RecordVersion, so the two shapes carry
 * the same data apart from that field. The parameterless constructor leaves all properties at
 * their defaults for setter-based filling.
 */
using PelraRio.Common.Extensions;
using PelraRio.SQL.Databases.WeighingSystem;
using System;

namespace PelraRio.APIModels.Response
{
    public class OrderLineViewV2
    {
        public OrderLineViewV2()
        {
        }
        public OrderLineViewV2(OrderLines o)
        {
            // A null entity returns before any assignment, so the result keeps its defaults: Id,
            // WheighingNo, OrderId, TypeOfWeighing and DiscountCorrection at 0, RecordCreated and
            // RecordEdited at DateTime.MinValue, and all nullable members null.
            if (o == null) return;
            //Record
            Id = o.Id;
            // Timestamps are copied with whatever DateTime kind the entity holds; unlike NewsView,
            // nothing is converted to UTC here.
            RecordCreated = o.RecordCreated;
            RecordEdited = o.RecordEdited;
            RecordDeleted = o.RecordDeleted;

            WheighingNo = o.WheighingNo;

            OrderId = o.OrderId;

            ProductId = o.ProductId;

            ProductCategory = o.ProductCategory;

            ProductRefNo = o.ProductRefNo;

            ProductName = o.ProductName;

            ProductDirection = o.ProductDirection;

            ProductUnitPrice = o.ProductUnitPrice;

            DiscountType = o.DiscountType;

            DiscountValue = o.DiscountValue;

            DiscountCorrection = o.DiscountCorrection;

            UnitId = o.UnitId;

            CalcFormula = o.CalcFormula;

            TypeOfWeighing = o.TypeOfWeighing;

            // The S1 and S2 weight/time pairs are copied independently of each other, and no check
            // ties a weight to its time.
            S1Weight = o.S1Weight;

            S1DateTime = o.S1DateTime;

            S2Weight = o.S2Weight;

            S2DateTime = o.S2DateTime;

            AdjustmentWeight = o.AdjustmentWeight;

            M3stk = o.M3stk;

            Direction = o.Direction;

            // BaseAmount, Vatpercent, DepositFee and RoundUpBaseAmount are passed through as
            // stored; no total or VAT amount is computed from them here.
            BaseAmount = o.BaseAmount;

            Vatpercent = o.Vatpercent;

            DepositFee = o.DepositFee;

            RoundUpBaseAmount = o.RoundUpBaseAmount;

            OrderMaxWeight = o.OrderMaxWeight;

            TareUsed = o.TareUsed;

            ManualS1 = o.ManualS1;

            ManualS2 = o.ManualS2;

            ManualUp = o.ManualUp;

            IncludeTransport = o.IncludeTransport;

            CarRef = o.CarRef;

            DeviceName = o.DeviceName;

            CardNo = o.CardNo;

            SupplyWeight = o.SupplyWeight;

            Deviation = o.Deviation;

            AddProduct = o.AddProduct;

            IncludeProduct = o.IncludeProduct;

            CostUnitPrice = o.CostUnitPrice;

            CostPrice = o.CostPrice;

            RejectedPercent = o.RejectedPercent;

            HumidityPercent = o.HumidityPercent;

            ImpuritiesPercent = o.ImpuritiesPercent;

            Temperature = o.Temperature;

            MoistureId = o.MoistureId;

            MoistureDateTime = o.MoistureDateTime;

            ProductCode = o.ProductCode;

            // Scale ids and split strings for both sides are copied as raw strings, and no parsing
            // happens here.
            S1ScaleId = o.S1ScaleId;

            S1ScaleWid = o.S1ScaleWid;

            S2ScaleId = o.S2ScaleId;

            S2ScaleWid = o.S2ScaleWid;

            Remarks = o.Remarks;

            RecordSource = o.RecordSource;

            Notes = o.Notes;

            Notes2 = o.Notes2;

            DuplicateBarCode = o.DuplicateBarCode;

            CustomerId = o.CustomerId;

            CustomerName = o.CustomerName;

            ContainerId = o.ContainerId;

            ContainerRegNo = o.ContainerRegNo;

            HostName = o.HostName;

            S1UserId = o.S1UserId;

            S2UserId = o.S2UserId;

            // ExportedId is assigned to a DateTime? property, so the entity's value is a date and
            // time, not a number.
            ExportedId = o.ExportedId;

            VinId = o.VinId;

            S1Splits = o.S1Splits;

            S2Splits = o.S2Splits;

            // StorageId is the last mapped field; a column added to OrderLines needs a matching
            // property and assignment here to reach the response.
            StorageId = o.StorageId;
        }

        //Record
        public int Id { get; set; }
        /// <summary>
        /// RecordEdited is a non-nullable DateTime, so an unset value reads as DateTime.MinValue
        /// rather than null.
        /// </summary>
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }

        /// <summary>
        /// WheighingNo, OrderId and TypeOfWeighing are non-nullable ints and default to 0.
        /// </summary>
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

        /// <summary>
        /// DiscountCorrection is the only non-nullable decimal, so it defaults to 0 while every
        /// other amount and weight defaults to null.
        /// </summary>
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

        /// <summary>
        /// The boolean flags are all nullable, so each has three states: true, false or not set.
        /// </summary>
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

        /// <summary>
        /// S1UserId and S2UserId are nullable ints, one per weighing side, matching the S1 and S2
        /// weights above.
        /// </summary>
        public int? S1UserId { get; set; }

        public int? S2UserId { get; set; }

        public DateTime? ExportedId { get; set; }

        public int? VinId { get; set; }

        public string S1Splits { get; set; }

        public string S2Splits { get; set; }

        public int? StorageId { get; set; }
    }
}
