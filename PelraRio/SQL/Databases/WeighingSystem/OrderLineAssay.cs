/*
 * One assay reading with two weights, their times and manual flags, linked by OrderId and
 * OrderLineId to Orders and OrderLines; both ids are nullable, so an assay can belong to an order,
 * a line, both or neither.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem;

public class OrderLineAssay
{
    public int Id { get; set; }
    public byte[] RecordVersion { get; set; }
    public System.DateTime RecordCreated { get; set; }
    public System.DateTime RecordEdited { get; set; }
    public Nullable<bool> RecordDeleted { get; set; }
    public Nullable<int> OrderId { get; set; }
    public Nullable<int> OrderLineId { get; set; }
    public string SampleTrayId { get; set; }
    public Nullable<decimal> S1Weight { get; set; }
    public Nullable<System.DateTime> S2DateTime { get; set; }
    public Nullable<decimal> S2Weight { get; set; }
    public Nullable<System.DateTime> S1DateTime { get; set; }
    public Nullable<bool> ManualS1 { get; set; }
    public Nullable<bool> ManualS2 { get; set; }
    public int AssayNo { get; set; }
    public Nullable<bool> IsValid { get; set; }
    public string HostName { get; set; }

    public Orders Order { get; set; }
    public OrderLines OrderLine { get; set; }
}
