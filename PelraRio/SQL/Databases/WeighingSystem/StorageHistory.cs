/*
 * Holds one storage movement line: amounts in and out, a price, a stock figure, a document date
 * and type, and optional links to a storage and a user.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class StorageHistory
    {
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int? StorageId { get; set; }
        public int? RelatedId { get; set; }
        public int? RefNo { get; set; }
        public DateTime? DocumentDate { get; set; }
        /// <summary>
        /// DocumentType uses MovementType and is nullable, so a line may have no type at all.
        /// </summary>
        public MovementType? DocumentType { get; set; }
        public decimal AmountIn { get; set; }
        public decimal AmountOut { get; set; }
        public int? UserId { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// Stock is stored on each line; nothing here computes it from AmountIn and AmountOut.
        /// </summary>
        public decimal Stock { get; set; }
        public decimal PriceIn { get; set; }

        public Storages Storage { get; set; }
        public Users User { get; set; }
    }
}
