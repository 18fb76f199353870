/*
 * Media path for one order line with scale and host names; OrderLineId is a non-nullable int, so
 * every record carries a line id, 0 if never set.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem;

public class OrderLineMedia
{
    public int Id { get; set; }
    public byte[] RecordVersion { get; set; }
    public System.DateTime RecordCreated { get; set; }
    public System.DateTime RecordEdited { get; set; }
    public Nullable<bool> RecordDeleted { get; set; }
    public int OrderLineId { get; set; }
    public string MediaPath { get; set; }
    public System.DateTime MediaDate { get; set; }
    public string ScaleName { get; set; }
    public string HostName { get; set; }

    public OrderLines OrderLine { get; set; }
}
