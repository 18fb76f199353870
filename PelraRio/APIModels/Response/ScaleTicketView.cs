/*
 * Builds API response views for weighing scale tickets from order entities. ScaleTicketView copies
 * an Orders record's header fields, writes its timestamps as UTC ISO-8601 strings with
 * milliseconds, and creates one ScaleTicketLineView per order line. Each line view picks gross and
 * tare from whichever of its two scale readings is larger, then derives net weight, bushels and a
 * fee total. Related objects such as Product, Unit, Project, locations and User are read with null
 * checks, so the matching fields stay null when they are absent. Passing null to either entity
 * constructor returns at once and leaves every property at its default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response;
#pragma warning disable CS8618

/// <summary>
/// One order line as sent to API clients, built by ScaleTicketView for each entry in
/// Orders.OrderLines.
/// </summary>
public class ScaleTicketLineView
{
    public ScaleTicketLineView()
    {
    }

    /// <summary>
    /// Weights and their timestamps come from the static helpers below, so the S1/S2 ordering rule
    /// is applied the same way to every gross and tare field.
    /// </summary>
    public ScaleTicketLineView(OrderLines ol)
    {
        if (ol == null)
            return;
        Id = ol.Id;
        ProductId = ol.ProductId;
        ProductRefNo = ol.ProductRefNo;
        ProductName = ol.ProductName;
        ProductUnitPrice = ol.ProductUnitPrice;
        // The product type, group and exportable fields need a loaded Product; without one they
        // stay null even though ProductId may be set.
        ProductType = ol.Product?.ProductType?.Name;
        ProductTypeId = ol.Product?.ProductTypeId;
        ProductGroup = ol.Product?.ProductGroup?.Name;
        ProductGroupId = ol.Product?.ProductGroupId;
        ProductExportable = ol.Product?.Exportable;
        DiscountValue = ol.DiscountValue;
        DiscountType = ol.DiscountType;
        GrossWeight = GetGrossWeight(ol);
        TareWeight = GetTareWeight(ol);
        S1Splits = ol.S1Splits;
        S2Splits = ol.S2Splits;
        M3Stk = ol.M3stk;
        Correction = ol.AdjustmentWeight;
        // ToUniversalTime treats Local and Unspecified DateTime kinds as local time before
        // converting. The result is null when the chosen scale reading has no timestamp.
        TareTme = GetTareDateTime(ol)?.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") ?? null;
        GrossTime = GetGrossDateTime(ol)?.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") ?? null;
        WeightUnit = ol.Unit?.Symbol;
        WeightUnitName = ol.Unit?.Name;
        // This is not simply GrossWeight minus TareWeight: GetNetWeight also subtracts the
        // correction and any rejected percentage.
        NetWeight = GetNetWeight(ol);
        NetPrice = ol.BaseAmount;
        VATPercent = ol.Vatpercent;
        OrderMaxWeight = ol.OrderMaxWeight;

        if (ol.Product != null)
        {
            // Convert.ToDecimal returns 0 for a null boxed value, so a missing weight or
            // adjustment counts as 0. A zero LbsperBushel yields null, and a null LbsperBushel
            // also gives null through lifted division. Example: S1 20000, S2 80000, adjustment
            // 500, 60 per bushel gives (60000 − 500) / 60 ≈ 991.67.
            NetBushels = ol.Product?.LbsperBushel != 0 ? (Math.Abs(Convert.ToDecimal(ol.S2Weight - ol.S1Weight)) -
                                                                                    Convert.ToDecimal(ol.AdjustmentWeight)) /
                                                         ol.Product?.LbsperBushel : null;

            // Only group RefNo 2 adds a fee: the absolute weight difference / 2000 × 1.25 is added
            // to BaseAmount. Example: a difference of 60000 adds 37.5, so a BaseAmount of 100
            // becomes 137.5. Every other group, and a line with no group, keeps BaseAmount
            // unchanged.
            StateFeeTotal = ol.Product?.ProductGroup?.RefNo == 2
                ? ol.BaseAmount + Math.Abs(Convert.ToDecimal((ol.S2Weight - ol.S1Weight))) / 2000 * 1.25M
                : ol.BaseAmount;
        }
    }

    public int Id { get; set; }
    public int? ProductId { get; set; }
    public int? ProductRefNo { get; set; }
    public string ProductName { get; set; }
    public decimal? ProductUnitPrice { get; set; }
    public int? ProductTypeId { get; set; }
    public string ProductType { get; set; }
    public int? ProductGroupId { get; set; }
    public bool? ProductExportable { get; set; }
    public string ProductGroup { get; set; }
    public int? DiscountType { get; set; }
    public decimal? DiscountValue { get; set; }
    public decimal? GrossWeight { get; set; }
    public decimal? TareWeight { get; set; }
    public decimal? Correction { get; set; }
    public string TareTme { get; set; }
    public string GrossTime { get; set; }
    public string WeightUnit { get; set; }
    public string WeightUnitName { get; set; }
    public decimal? NetWeight { get; set; }
    public decimal? NetPrice { get; set; }
    public decimal? NetBushels { get; set; }
    public decimal? StateFeeTotal { get; set; }

    public decimal? M3Stk { get; set; }
    public decimal? VATPercent { get; set; }
    public string S1Splits { get; set; }
    public string S2Splits { get; set; }
    public decimal? OrderMaxWeight { get; set; }

    /// <summary>
    /// A null weight compares as 0. A tie picks S2, so GetGrossDateTime and GetTareDateTime always
    /// return opposite readings of the same line.
    /// </summary>
    public static DateTime? GetGrossDateTime(OrderLines self)
    {
        if (self.S1Weight.GetValueOrDefault() > self.S2Weight.GetValueOrDefault())
            return self.S1DateTime;
        return self.S2DateTime;
    }

    public static DateTime? GetTareDateTime(OrderLines self)
    {
        if (self.S1Weight.GetValueOrDefault() > self.S2Weight.GetValueOrDefault())
            return self.S2DateTime;
        return self.S1DateTime;
    }

    /// <summary>
    /// Returns the raw nullable reading, so gross can be null when the larger side is missing.
    /// Example: S1 null and S2 null give a null gross.
    /// </summary>
    public static decimal? GetGrossWeight(OrderLines self)
    {
        if (self.S1Weight.GetValueOrDefault() > self.S2Weight.GetValueOrDefault())
            return self.S1Weight;
        return self.S2Weight;
    }

    public static decimal? GetTareWeight(OrderLines self)
    {
        if (self.S1Weight.GetValueOrDefault() > self.S2Weight.GetValueOrDefault())
            return self.S2Weight;
        return self.S1Weight;
    }

    /// <summary>
    /// Subtracts the correction (null counts as 0) from the absolute reading difference. Then it
    /// subtracts RejectedPercent of the uncorrected difference, rounded to 2 decimals. Example: S1
    /// 20000, S2 80000, adjustment 500, rejected 2 gives 60000 − 500 − 1200 = 58300. A
    /// RejectedPercent below 0 or above 100 is ignored, not clamped.
    /// </summary>
    public static decimal GetNetWeight(OrderLines self)
    {
        const int hundred = 100;
        decimal ret = Math.Abs(self.S1Weight.GetValueOrDefault() - self.S2Weight.GetValueOrDefault()) -
                      (self.AdjustmentWeight ?? 0);
        if (self.RejectedPercent != null)
            if (self.RejectedPercent >= 0 && self.RejectedPercent <= hundred)
                ret -= Math.Round(
                    (Math.Abs(self.S1Weight.GetValueOrDefault() - self.S2Weight.GetValueOrDefault()) *
                     self.RejectedPercent.Value) / hundred, 2);
        return ret;
    }
}

/// <summary>
/// One ticket header with its lines, totals, and nested project, location and user views, built
/// from an Orders entity.
/// </summary>
public class ScaleTicketView
{
    public ScaleTicketView()
    {
    }

    public ScaleTicketView(Orders o)
    {
        if (o == null)
            return;
        TicketId = o.Id;
        DepRunningNo = o.DepRunningNo;
        // TicketNumber and DepRunningNo carry the same value.
        TicketNumber = o.DepRunningNo;
        ReferenceNo = o.ReferenceNo;
        // These stay DateTime values converted to UTC, unlike the other timestamps, which are
        // pre-formatted strings.
        RecordCreated = o.RecordCreated.ToUniversalTime();
        RecordEdited = o.RecordEdited.ToUniversalTime();
        RecordDeleted = o.RecordDeleted;
        ExportedId = o.ExportedId;
        // A null Direction counts as false and reports "Out".
        Direction = o.Direction.GetValueOrDefault() ? "In" : "Out";
        Status = o.Status;
        ClientName = o.ClientName;
        ClientId = o.ClientId;
        ClientRefNo = o.ClientRefNo;
        ClientExportable = o.Client?.Exportable;
        HaulerName = o.HaulerName;
        HaulerId = o.HaulierId;
        DriverName = o.VehicleDriver;
        LicensePlate = o.VehicleRegNo;
        VehicleRefNo = o.VehicleRefNo;
        VehicleId = o.VehicleId;
        SellerName = o.SupplierName;
        SellerId = o.SupplierId;
        SellerExportable = o.Supplier?.Exportable;
        ProjectId = o.ProjectId;
        ProjectRefNo = o.ProjectRefNo;
        ProjectName = o.ProjectName;
        ProjectCode = o.Project == null ? null : o.Project.Code;
        ProjectAddress1 = o.ProjectAddress1;
        ProjectAddress2 = o.ProjectAddress2;
        if (o.Project != null)
            Project = new ProjectViewV2(o.Project);

        Finished = o.FinishedDateTime == null
            ? null
            : o.FinishedDateTime.Value.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
        DeliveryDate = o.DeliveryDate == null
            ? null
            : o.DeliveryDate.Value.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
        // S1DateTime is not nullable, so S1_DateTime is always filled. S2_DateTime is null until a
        // second reading time exists.
        S1_DateTime = (o.S1DateTime).ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
        S2_DateTime = o.S2DateTime?.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") ?? null;

        Custom1 = o.Custom1;
        Custom2 = o.Custom2;
        Custom3 = o.Custom3;
        Custom4 = o.Custom4;
        Custom5 = o.Custom5;
        DepartmentId = o.DepartmentId;
        DepartmentName = o.Department?.Name;
        DepartmentAddress1 = o.Department?.Address1;
        QuarryNo = o.Department?.QuaryNo;
        Notes = o.Notes;
        Notes2 = o.Notes2;
        OrderTxt = o.OrderTxt;
        // The PDF name depends only on the order Id, e.g. Id 42 gives "Ticket_42.pdf".
        FileName = "Ticket_" + o.Id + ".pdf";
        ExternalOrderId = o.ExternalOrderId;
        ExternalOrderNo = o.ExternalOrder?.OrderNo;
        DFD = o.Dfd;
        Payment = o.Payment.GetValueOrDefault();
        CreditFormID = o.CreditFromId;
        CustomerLocationID = o.CustomerLocationId;
        if (o.CustomerLocation != null)
            CustomerLocation = new ClientSlimViewV2(o.CustomerLocation);
        SupplierLocationID = o.SupplierLocationId;
        if (o.SupplierLocation != null)
            SupplierLocation = new ClientSlimViewV2(o.SupplierLocation);

        if (o.OrderLines != null)
        {
            // Enumerable.Sum over decimal? skips null amounts and returns 0 for an empty list, so
            // the total is never null here.
            TicketNetPrice = o.OrderLines.Sum(ol => ol.BaseAmount);
            // A line with a null Vatpercent contributes 0 rather than its untaxed amount, because
            // the factor falls back to 0. Example: BaseAmount 100 at 25 percent adds 125.
            TicketPriceWithTax =
                o.OrderLines.Sum(ol => ol.BaseAmount * ((1 + ol.Vatpercent / 100) ?? 0));
            // When OrderLines is null, TicketDetails and both totals stay null instead of becoming
            // empty.
            TicketDetails = new List<ScaleTicketLineView>();
            o.OrderLines.ToList().ForEach(ol => { TicketDetails.Add(new ScaleTicketLineView(ol)); });
        }

        // UserSlimView is only created when a user is attached, otherwise User stays null.
        if (o.User != null)
            User = new UserSlimView(o.User);
        DeliveryStatus = o.DeliveryStatus;
        DeliveryStatus_DateTimeUTC = o.DeliveryStatus_DateTimeUTC;
        DeliveredBy = o.DeliveredBy;
    }

    public int TicketId { get; set; }
    public int? DepRunningNo { get; set; }
    public DateTime RecordCreated { get; set; }
    public DateTime RecordEdited { get; set; }
    public bool? RecordDeleted { get; set; }
    public string Direction { get; set; }
    public string S1_DateTime { get; set; }
    public string S2_DateTime { get; set; }
    public string Custom1 { get; set; }
    public string Custom2 { get; set; }
    public string Custom3 { get; set; }
    public string Custom4 { get; set; }
    public string Custom5 { get; set; }
    public int Status { get; set; }
    public int? TicketNumber { get; set; }
    public string ClientName { get; set; }
    public int? ClientId { get; set; }
    public int? ClientRefNo { get; set; }
    public bool? ClientExportable { get; set; }
    public string HaulerName { get; set; }
    public int? HaulerId { get; set; }
    public string DriverName { get; set; }
    public string LicensePlate { get; set; }
    public int? VehicleRefNo { get; set; }
    public int? VehicleId { get; set; }
    public string SellerName { get; set; }
    public bool? SellerExportable { get; set; }
    public int? SellerId { get; set; }
    public string ProjectName { get; set; }
    public int? ProjectId { get; set; }
    public int? ProjectRefNo { get; set; }
    public string ProjectCode { get; set; }
    public string Finished { get; set; }
    public string DeliveryDate { get; set; }
    public string Notes { get; set; }
    public string Notes2 { get; set; }
    public string FileName { get; set; }
    public int DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    public string DepartmentAddress1 { get; set; }
    public int? QuarryNo { get; set; }
    public bool Payment { get; set; }
    public bool? DFD { get; set; }
    public int? ExternalOrderId { get; set; }
    public int? ExportedId { get; set; }
    public string ExternalOrderNo { get; set; }
    public string ProjectAddress1 { get; set; }
    public string ProjectAddress2 { get; set; }
    public string OrderTxt { get; set; }
    public int? CreditFormID { get; set; }
    public string ReferenceNo { get; set; }
    public decimal? TicketNetPrice { get; set; }
    public decimal? TicketPriceWithTax { get; set; }
    public int? CustomerLocationID { get; set; }
    public int? SupplierLocationID { get; set; }
    public OrderDeliveryStatuses? DeliveryStatus { get; set; }
    public DateTime? DeliveryStatus_DateTimeUTC { get; set; }

    public string DeliveredBy { get; set; }
    public ClientSlimViewV2 CustomerLocation { get; set; }
    public ClientSlimViewV2 SupplierLocation { get; set; }
    public ProjectViewV2 Project { get; set; }
    public List<ScaleTicketLineView> TicketDetails { get; set; }
    public UserSlimView User { get; set; }
}
