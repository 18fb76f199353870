/*
 * Maps a VehicleGroups record to a response with its reference number, name, company, flags, Rgb
 * value, remarks and administrative percentage; a null group leaves all properties at their
 * defaults.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class VehicleGroupView
    {
        public VehicleGroupView()
        {
        }

        public VehicleGroupView(VehicleGroups group)
        {
            if (group is null)
            {
                return;
            }
            this.Id = group.Id;
            this.RefNo = group.RefNo;
            this.Name = group.Name;
            this.CompanyId = group.CompanyId;
            this.Flag1 = group.Flag1;
            this.Transport = group.Transport;
            this.Rgb = group.Rgb;
            this.Remarks = group.Remarks;
            // AdministrativePercent is a nullable decimal assigned unchanged; no percentage
            // arithmetic is applied here.
            this.AdministrativePercent = group.AdministrativePercent;
        }
        public int Id { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public int CompanyId { get; set; }
        public bool? Flag1 { get; set; }
        public bool? Transport { get; set; }
        /// <summary>
        /// Rgb is held as a nullable int and passed through without being split into components.
        /// </summary>
        public int? Rgb { get; set; }
        public string? Remarks { get; set; }
        public decimal? AdministrativePercent { get; set; }

    }
}
