/*
 * Maps a Storages entity to a response, assigning identity and type fields, exposing the type as
 * text, and attaching the product and unit either as full views or as Id-only stubs. StartDate,
 * EndDate, AmountIn, AmountOut and CurrentStock are not set by the constructor and stay at null or
 * 0 until a caller assigns them.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class StorageView
    {
        public StorageView()
        {
        }
        public StorageView(Storages storage) 
        {

            if (storage is null)
            {
                return;
            }
            this.Id = storage.Id;
            this.RefNo = storage.RefNo;
            this.RecordCreated = storage.RecordCreated;
            // A null RecordDeleted on the entity becomes false, since the view property is a plain
            // bool.
            this.RecordDeleted = storage.RecordDeleted.GetValueOrDefault();
            this.Name = storage.Name;
            this.StorageType = storage.StorageType;
            // The entity's StorageId is exposed under the name ParentStorageID.
            this.ParentStorageID = storage.StorageId;

            // A loaded product is wrapped in full; with only ProductId present, a stub carrying
            // just that Id is built; with neither, Product stays null. Unit below follows the same
            // rule.
            if (storage.Product is not null)
            {
                this.Product = new ProductSlimView(storage.Product);
            }
            else if (storage.ProductId.HasValue)
            {
                this.Product = new ProductSlimView()
                {
                    Id = storage.ProductId.Value
                };
            }

            if (storage.Unit is not null)
            {
                this.Unit = new UnitView(storage.Unit);
            }
            else if (storage.UnitId.HasValue)
            {
                this.Unit = new UnitView()
                {
                    Id = storage.UnitId.Value
                };
            }
        }
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public bool RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public StorageTypes StorageType { get; set; }
        public string StorageTypeName
        {
            get
            {
                return this.StorageType.ToString();
            }
        }
        public ProductSlimView? Product { get; set; }
        public UnitView? Unit { get; set; }
        public int? ParentStorageID { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public decimal AmountIn { get; set; }
        public decimal AmountOut { get; set; }
        public decimal CurrentStock { get; set; }
    }
}
