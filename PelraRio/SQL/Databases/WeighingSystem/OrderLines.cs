/*
 * Weighing line of an order: product and pricing columns, two weighings (S1 and S2) each with
 * weight, time, scale ids, user id and manual flag, quality percentages, and references to Orders,
 * Products, Units, Users, Clients and Vehicles. The properties carry no logic, so base amount, VAT
 * and net weight are not computed here; those columns hold whatever a caller stores. The
 * constructor readies the assay and media collections.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem;

public class OrderLines
{
    /// <summary>
    /// Both collections start as empty HashSets; OrderLineAssay and OrderLineMedia do not override
    /// Equals, so the sets compare by reference and the same object added twice is kept once.
    /// </summary>
    public OrderLines()
    {
        this.OrderLineAssay = new HashSet<OrderLineAssay>();
        this.OrderLineMedia = new HashSet<OrderLineMedia>();
    }

    public int Id { get; set; }
    public byte[] RecordVersion { get; set; }
    public System.DateTime RecordCreated { get; set; }
    public System.DateTime RecordEdited { get; set; }
    public Nullable<bool> RecordDeleted { get; set; }
    public int WheighingNo { get; set; }
    /// <summary>
    /// OrderId is a non-nullable int, so a new line holds 0 until assigned, while ProductId stays
    /// null until set.
    /// </summary>
    public int OrderId { get; set; }
    public Nullable<int> ProductId { get; set; }
    public Nullable<int> ProductCategory { get; set; }
    public Nullable<int> ProductRefNo { get; set; }
    public string ProductName { get; set; }
    public Nullable<int> ProductDirection { get; set; }
    public Nullable<decimal> ProductUnitPrice { get; set; }
    public Nullable<int> DiscountType { get; set; }
    public Nullable<decimal> DiscountValue { get; set; }
    /// <summary>
    /// Unlike DiscountValue, DiscountCorrection is non-nullable and starts at 0m.
    /// </summary>
    public decimal DiscountCorrection { get; set; }
    public Nullable<int> UnitId { get; set; }
    public Nullable<int> CalcFormula { get; set; }
    public int TypeOfWeighing { get; set; }
    /// <summary>
    /// The S1 and S2 weights are nullable decimals; lifted subtraction gives null if either is
    /// missing, e.g. 18000 and null yield null, while 18000 and 7000 yield 11000.
    /// </summary>
    public Nullable<decimal> S1Weight { get; set; }
    public Nullable<System.DateTime> S1DateTime { get; set; }
    public Nullable<decimal> S2Weight { get; set; }
    public Nullable<System.DateTime> S2DateTime { get; set; }
    public Nullable<decimal> AdjustmentWeight { get; set; }
    public Nullable<decimal> M3stk { get; set; }
    public Nullable<decimal> Direction { get; set; }
    public Nullable<decimal> BaseAmount { get; set; }
    public Nullable<decimal> Vatpercent { get; set; }
    public Nullable<decimal> Vat2percent { get; set; }
    public Nullable<decimal> DepositFee { get; set; }
    public Nullable<decimal> RoundUpBaseAmount { get; set; }
    public Nullable<decimal> OrderMaxWeight { get; set; }
    public Nullable<bool> TareUsed { get; set; }
    public Nullable<bool> ManualS1 { get; set; }
    public Nullable<bool> ManualS2 { get; set; }
    public Nullable<bool> ManualUp { get; set; }
    public Nullable<bool> IncludeTransport { get; set; }
    public Nullable<int> CarRef { get; set; }
    public string DeviceName { get; set; }
    public Nullable<int> CardNo { get; set; }
    public Nullable<decimal> SupplyWeight { get; set; }
    public Nullable<decimal> Deviation { get; set; }
    public Nullable<bool> AddProduct { get; set; }
    public Nullable<bool> IncludeProduct { get; set; }
    public Nullable<decimal> CostUnitPrice { get; set; }
    public Nullable<decimal> CostPrice { get; set; }
    public Nullable<decimal> RejectedPercent { get; set; }
    public Nullable<decimal> HumidityPercent { get; set; }
    public Nullable<decimal> ImpuritiesPercent { get; set; }
    public Nullable<decimal> Temperature { get; set; }
    public string MoistureId { get; set; }
    public Nullable<System.DateTime> MoistureDateTime { get; set; }
    public string ProductCode { get; set; }
    public string S1ScaleId { get; set; }
    public string S1ScaleWid { get; set; }
    public string S2ScaleId { get; set; }
    public string S2ScaleWid { get; set; }
    public string Remarks { get; set; }
    public string RecordSource { get; set; }
    public string Notes { get; set; }
    public string Notes2 { get; set; }
    public Nullable<bool> DuplicateBarCode { get; set; }
    public Nullable<int> CustomerId { get; set; }
    public string CustomerName { get; set; }
    public Nullable<int> ContainerId { get; set; }
    public string ContainerRegNo { get; set; }
    public string HostName { get; set; }
    public Nullable<int> S1UserId { get; set; }
    public Nullable<int> S2UserId { get; set; }
    /// <summary>
    /// Typed as a nullable DateTime here, so it cannot be assigned straight from Orders.ExportedId,
    /// which is an int?.
    /// </summary>
    public Nullable<System.DateTime> ExportedId { get; set; }
    public Nullable<int> VinId { get; set; }
    public string S1Splits { get; set; }
    public string S2Splits { get; set; }
    public Nullable<int> StorageId { get; set; }
    public Nullable<int> ChosenUnitId { get; set; }
    public Nullable<int> PricingMethod { get; set; }

    /// <summary>
    /// Container is typed Vehicles, Customer Clients, and Unit and ChosenUnit both Units, beside
    /// ContainerId, CustomerId, UnitId and ChosenUnitId; S1User and S2User are both Users, beside
    /// S1UserId and S2UserId.
    /// </summary>
    public Vehicles Container { get; set; }
    public Clients Customer { get; set; }
    public Orders Order { get; set; }
    public Products Product { get; set; }
    public Users S1User { get; set; }
    public Users S2User { get; set; }
    public Units Unit { get; set; }
    public Units ChosenUnit { get; set; }
    public ICollection<OrderLineAssay> OrderLineAssay { get; set; }
    public ICollection<OrderLineMedia> OrderLineMedia { get; set; }
}
