namespace PelraRio.APIModels.Request
{
    /// <summary>
    /// New scale of a company: its location is given by IW8LocationId, or else by W8LocationId
    /// (the location's RefNo within IW8CompanyId).
    /// </summary>
    public class CreateScaleRequest
    {
        public int IW8CompanyId { get; set; }

        public int? IW8LocationId { get; set; }

        public int? W8LocationId { get; set; }

        public string ScaleId { get; set; }

        public string Name { get; set; }

        public string Unit { get; set; }

        public decimal? Weight { get; set; }

        public string Status { get; set; }
    }
}
