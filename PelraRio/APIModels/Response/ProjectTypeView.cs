/*
 * Copies a ProjectTypes row into a response shape field by field, so a caller gets the type's
 * record stamps, reference number, name, reaction and its customer, supplier, haulier and tare
 * flags without the entity. ProjectViewV2 builds one for a project whose type was loaded with it.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class ProjectTypeView
    {
        public ProjectTypeView() { }

        /// <summary>
        /// A null type returns at once, leaving Id, RefNo and Reaction at 0 and every reference or
        /// nullable field null.
        /// </summary>
        public ProjectTypeView(ProjectTypes? t)
        {
            if (t == null)
                return;
            this.Id = t.Id;
            this.RecordVersion = t.RecordVersion;
            this.RecordCreated = t.RecordCreated;
            this.RecordEdited = t.RecordEdited;
            this.RecordDeleted = t.RecordDeleted;
            this.RefNo = t.RefNo;
            this.Name = t.Name;
            this.Remarks = t.Remarks;
            this.Reaction = t.Reaction;
            this.DisableCustomer = t.DisableCustomer;
            this.DisableSupplier = t.DisableSupplier;
            this.DisableHaulier = t.DisableHaulier;
            this.IgnoreTare = t.IgnoreTare;
            this.Rgb = t.Rgb;
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public string? Remarks { get; set; }
        public int Reaction { get; set; }
        public bool? DisableCustomer { get; set; }
        public bool? DisableSupplier { get; set; }
        public bool? DisableHaulier { get; set; }
        public bool? IgnoreTare { get; set; }
        public int? Rgb { get; set; }
    }
}
