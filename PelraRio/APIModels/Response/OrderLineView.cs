/*
 * A full order-line response shape holding record identity and audit fields, product and pricing
 * settings, discount fields, and the two weighing readings with their scale identifiers, splits
 * and user ids. It also holds the percentage and temperature fields and the customer, container
 * and storage links. It is a plain property bag filled through its setters. It matches
 * OrderLineViewV2 property for property, except for the extra RecordVersion byte array.
 */
using PelraRio.Common.Extensions;
using PelraRio.SQL.Databases.WeighingSystem;
using System;

namespace PelraRio.APIModels.Response
{
    public class OrderLineView
    {
        public OrderLineView()
        {
        }
        public OrderLineView(OrderLines ol)
        {
        }

        //Record
        public int Id { get; set; }
        /// <summary>
        /// These are raw bytes with no counterpart in OrderLineViewV2, so the value is lost when a
        /// line is shown through that view.
        /// </summary>
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }

        /// <summary>
        /// WheighingNo, OrderId and TypeOfWeighing are non-nullable ints, so an unset value reads
        /// as 0 rather than null.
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
        /// Unlike DiscountValue, DiscountCorrection is a non-nullable decimal and defaults to 0.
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

        /// <summary>
        /// Direction is a nullable decimal, separate from the integer ProductDirection above.
        /// </summary>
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

        /// <summary>
        /// Each weighing side has its own scale identifier pair, split string and user id
        /// (S1UserId, S2UserId below), mirroring the S1/S2 weight and time fields.
        /// </summary>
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
        /// ExportedId is a nullable DateTime, not an integer like the other Id fields here.
        /// </summary>
        public DateTime? ExportedId { get; set; }

        public int? VinId { get; set; }

        public string S1Splits { get; set; }

        public string S2Splits { get; set; }

        public int? StorageId { get; set; }
    }
}
