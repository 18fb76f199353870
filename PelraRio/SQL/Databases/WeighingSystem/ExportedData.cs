/*
 * Records one export run: its type, when it was logged and undone, a date range, the user, the
 * file name and export type, and the first and last invoice numbers. Apart from the int Id, every
 * column can be null, and the class has no record version or record dates.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class ExportedData
    {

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
    }
}
