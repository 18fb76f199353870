/*
 * Copies an export log row into a response object. Data, an array of ScaleTicketView, is set to
 * null by the constructor, so any tickets must be assigned to it afterwards.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class ExportedDataView
    {
        public ExportedDataView() { }

        /// <summary>
        /// A null row returns early, leaving Id at 0 and every other property null.
        /// </summary>
        public ExportedDataView(ExportedData d)
        {
            if (d == null) { return; }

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
            // Data is already null by default. The row is not read for it, so it stays empty until
            // a caller fills it.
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
        public ScaleTicketView[] Data { get; set; }
    }
}
