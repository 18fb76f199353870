using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Common.BOExtensions.ViewModels
{
    /// <summary>
    /// Short vehicle view with its identity and registration. VehicleView extends it.
    /// </summary>
    public class VehicleSlimView
    {
        public VehicleSlimView() { }

        /// <summary>
        /// A null vehicle leaves Id at 0.
        /// </summary>
        public VehicleSlimView(Vehicles v)
        {
            if (v == null)
                return;
            this.Id = v.Id;
            this.RefNo = v.RefNo;
            this.RegNo = v.RegNo;
            this.Name = v.Name;
        }

        public int Id { get; set; }
        public int RefNo { get; set; }
        public string RegNo { get; set; }
        public string? Name { get; set; }
    }
}
