/*
 * Flattens an IW8Scales settings record into a response by assigning its identity, location, name,
 * unit, last weight, status and last contact time. A null scale leaves every property at its
 * default.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.APIModels.Response
{
    public class ScaleView
    {
        public ScaleView() { }

        public ScaleView(IW8Scales scale)
        {
            if (scale is null)
            {
                return;
            }
            this.Id = scale.Id;
            // The entity's ScaleId is exposed under the differently cased name ScaleID; with a
            // null input this non-nullable string stays null.
            this.ScaleID = scale.ScaleId;
            this.LocationId = scale.LocationId;
            this.RecordCreated = scale.RecordCreated;
            this.RecordEdited = scale.RecordEdited;
            this.Name = scale.Name;
            this.Unit = scale.Unit;
            this.Weight = scale.Weight;
            this.Status = scale.Status;
            this.LastContact = scale.LastContact;

        }

        public int Id { get; set; }
        public string ScaleID { get; set; }
        public int LocationId { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public string? Name { get; set; }
        public string? Unit { get; set; }
        public decimal? Weight { get; set; }
        public string? Status { get; set; }
        public DateTime? LastContact { get; set; }

    }
}
