namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// Short postcode view: the postcode's own fields without the record columns.
    /// </summary>
    public class PostCodeSlimView
    {
        public int Id { get; set; }
        public string PostCode { get; set; }
        public string PostOffice { get; set; }
        public int? RegionId { get; set; }
        public int? CountyNo { get; set; }
        public string? CountyName { get; set; }
        public string? Remarks { get; set; }
    }
}
