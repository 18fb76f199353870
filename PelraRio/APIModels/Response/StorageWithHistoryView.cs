/*
 * Extends the storage view with adjustment history, each record converted through
 * StorageHistoryView; TicketHistory is not filled by this constructor.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class StorageWithHistoryView : StorageView
    {
        public StorageWithHistoryView() : base() { }
        public StorageWithHistoryView(Storages storage) : base(storage)
        {
            // The base constructor's early return does not stop this body from running, so the
            // null check is repeated before storage.StorageHistory is read.
            if (storage is null)
            {
                return;
            }

            if (storage.StorageHistory is not null)
            {
                this.AdjustmentHistory = storage.StorageHistory.Select(record => new StorageHistoryView(record)).ToList();
            }
        }
        public List<StorageHistoryView> AdjustmentHistory { get; set; }
        public List<StorageTicketHistoryView> TicketHistory { get; set; }

    }
}
