namespace PelraRio.APIModels.Request
{
    /// <summary>
    /// Body of the v1 price list update (PUT api/telretia/v1/pricelist/{yardid}). Empty or null
    /// fields keep the stored value.
    /// </summary>
    public class IW8PriceListRequest
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? RefNo { get; set; }
        public string Remarks { get; set; }
        public List<IW8PriceListDetailRequest> PriceListDetails { get; set; }
    }

    /// <summary>
    /// One detail row of IW8PriceListRequest: a row with an Id edits that row, one without adds a
    /// new row.
    /// </summary>
    public class IW8PriceListDetailRequest
    {
        public int? Id { get; set; }
        public DateTime? RecordCreated { get; set; }
        public int? DepartmentId { get; set; }
        public int? ProductGroupId { get; set; }
        public int? ProductId { get; set; }
        public int? Type { get; set; }
        public decimal? Value { get; set; }
    }
}
