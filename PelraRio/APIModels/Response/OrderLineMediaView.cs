/*
 * Copies an OrderLineMedia record's identity, audit timestamps, owning order line id, media path
 * and date, scale name and host name into a flat response object. The parameterless constructor
 * leaves everything at its default for setter-based filling.
 */
using PelraRio.SQL.Databases.WeighingSystem;
using System;

namespace PelraRio.APIModels.Response
{
    public class OrderLineMediaView
    {
        public OrderLineMediaView()
        {
        }
        public OrderLineMediaView(OrderLineMedia media)
        {
            // A null media record produces an all-default view (Id 0, OrderLineId 0, dates at
            // DateTime.MinValue) rather than an exception.
            if (media == null) return;
            Id = media.Id;
            RecordCreated = media.RecordCreated;
            RecordEdited = media.RecordEdited;
            RecordDeleted = media.RecordDeleted;
            OrderLineId = media.OrderLineId;
            MediaPath = media.MediaPath;
            MediaDate = media.MediaDate;
            ScaleName = media.ScaleName;
            HostName = media.HostName;
        }

        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }

        public int OrderLineId { get; set; }

        public string MediaPath { get; set; }

        public DateTime MediaDate { get; set; }

        public string ScaleName { get; set; }

        public string HostName { get; set; }
    }
}
