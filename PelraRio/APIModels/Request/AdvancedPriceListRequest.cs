namespace PelraRio.APIModels.Request
{
    /// <summary>
    /// Links a price list to a client or a project within a department (v1 client and project
    /// price lists). The controllers take the client or project and the department from the route.
    /// </summary>
    public class AdvancedPriceListRequest
    {
        public int? PriceListId { get; set; }
        public int? ClientId { get; set; }
        public int? ProjectId { get; set; }
        public int? DepartmentId { get; set; }
        public DateTime? RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
    }

    /// <summary>
    /// Like AdvancedPriceListRequest, but the client, project and price list may also be given by
    /// RefNo (v1 department price lists).
    /// </summary>
    public class AdvancedPriceListRefRequest : AdvancedPriceListRequest
    {
        public int? ClientRefNo { get; set; }
        public int? ProjectRefNo { get; set; }
        public int? PriceListRefNo { get; set; }
    }
}
