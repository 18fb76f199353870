namespace PelraRio.APIModels.Request
{
    /// <summary>
    /// A finished weighing sent by the scale's mobile application. The vehicle is given by
    /// VehicleId or VehicleRegNo; the weights are in the unit of the scale named by ScaleId. With no
    /// OrderLines, ProductId and StorageID make the ticket's one line.
    /// </summary>
    public class CreateOrderMobileRequest
    {
        public DateTime? RecordCreated { get; set; }

        public int? DepartmentId { get; set; }

        public int? ClientId { get; set; }

        public int? ProjectId { get; set; }

        public int? HaulerId { get; set; }

        public int? VehicleId { get; set; }

        public string VehicleRegNo { get; set; }

        public string ScaleId { get; set; }

        public bool? Direction { get; set; }

        public decimal? S1Weight { get; set; }

        public DateTime? S1DateTime { get; set; }

        public decimal? S2Weight { get; set; }

        public DateTime? S2DateTime { get; set; }

        public decimal? M3stk { get; set; }

        public int? ProductId { get; set; }

        public int? StorageID { get; set; }

        public List<CreateOrderLineMobileRequest> OrderLines { get; set; }
    }

    /// <summary>
    /// One product of a mobile ticket; the line takes the ticket's weights.
    /// </summary>
    public class CreateOrderLineMobileRequest
    {
        public int ProductId { get; set; }

        public int? StorageID { get; set; }
    }
}
