/*
 * Maps an export log entity to a response object by copying its metadata one to one. The order
 * payload is not taken from the entity: Data is set to null, so the array is present only if
 * assigned after construction.
 */
using PelraRio.SQL.Databases.WeighingSystem;
using System;

namespace PelraRio.Common.BOExtensions.ViewModels
{
    public class ExportedDataViewV3
    {
        public ExportedDataViewV3() { }

        /// <summary>
        /// A null entity yields an empty view with Id 0 and every other field null.
        /// </summary>
        public ExportedDataViewV3(ExportedData d)
        {
            if (d == null)
            {
                return;
            }
            Id = d.Id;
            Type = d.Type;
            Logged = d.Logged;
            UndoneAt = d.UndoneAt;
            ToId = d.ToId;
            FromDate = d.FromDate;
            ToDate = d.ToDate;
            UserId = d.UserId;
            FileName = d.FileName;
            ExportType = d.ExportType;
            FirstInvoiceNumber = d.FirstInvoiceNumber;
            LastInvoiceNumber = d.LastInvoiceNumber;
            Data = null;
        }
        public int Id { get; set; }
        public int? Type { get; set; }
        public DateTime? Logged { get; set; }
        public DateTime? UndoneAt { get; set; }
        public int? ToId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int? UserId { get; set; }
        public string FileName { get; set; }
        public string ExportType { get; set; }
        public int? FirstInvoiceNumber { get; set; }
        public int? LastInvoiceNumber { get; set; }
        public OrderSlimView[] Data { get; set; }
    }
}
