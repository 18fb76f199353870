/*
 * Turns one StorageHistory record into a response: amounts in and out, stock, price and remarks
 * are assigned directly, the movement type is also exposed as text, and the user is reduced to a
 * slim view. A null record yields default values.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class StorageHistoryView
    {
        public StorageHistoryView()
        {

        }

        public StorageHistoryView(StorageHistory storageHistory)
        {
            if (storageHistory is null)
            {
                return;
            }
            this.Id = storageHistory.Id;
            this.RefNo = storageHistory.RefNo;
            this.RecordCreated = storageHistory.RecordCreated;
            this.RecordEdited = storageHistory.RecordEdited;
            this.DocumentType = storageHistory.DocumentType;
            this.DocumentDate = storageHistory.DocumentDate;
            this.RelatedId = storageHistory.RelatedId;
            this.AmountIn = storageHistory.AmountIn;
            this.AmountOut = storageHistory.AmountOut;
            this.Stock = storageHistory.Stock;
            this.Remarks = storageHistory.Remarks;
            this.PriceIn = storageHistory.PriceIn;

            // A loaded user navigation is wrapped in full; otherwise, if only UserId is known, a
            // stub carrying just that Id is built, so UserId 7 gives a User whose Id is 7 and
            // whose Name is null. With neither, User stays null.
            if (storageHistory.User is not null)
            {
                this.User = new UserSlimView(storageHistory.User);
            }
            else
            {
                if (storageHistory.UserId.HasValue)
                {
                    this.User = new UserSlimView()
                    {
                        Id = storageHistory.UserId.Value
                    };
                }
            }
        }
        public int Id { get; set; }
        public int? RefNo { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public MovementType? DocumentType { get; set; }
        public DateTime? DocumentDate { get; set; }
        public int? RelatedId { get; set; }
        /// <summary>
        /// Computed on every read from DocumentType: the enum member name, or null when no type is
        /// set; a numeric value with no named member comes out as its digits.
        /// </summary>
        public string? DocumentTypeText
        {
            get
            {
                if (this.DocumentType.HasValue)
                {
                    return this.DocumentType.Value.ToString();
                }
                return null;
            }
        }

        public UserSlimView User { get; set; }
        public decimal AmountIn { get; set; }
        public decimal AmountOut { get; set; }
        public decimal Stock { get; set; }
        public string? Remarks { get; set; }
        public decimal PriceIn { get; set; }
    }
}
