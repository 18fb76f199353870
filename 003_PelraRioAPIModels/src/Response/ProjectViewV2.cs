using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// View of one project (site/job) of a yard. A null project leaves Id at 0.
    /// </summary>
    public class ProjectViewV2
    {
        public ProjectViewV2() { }

        public ProjectViewV2(Projects p)
        {
            if (p == null)
                return;
            this.Id = p.Id;
            this.RefNo = p.RefNo;
            this.Name = p.Name;
            this.Code = p.Code;
            this.ClientId = p.ClientId;
            this.ProjectTypeId = p.ProjectTypeId;
            this.Address1 = p.Address1;
            this.Address2 = p.Address2;
            this.PostCode = p.PostCode;
            this.PostOffice = p.PostOffice;
            this.State = p.State;
            this.Tel1 = p.Tel1;
            this.Email = p.Email;
            this.OrderTxt = p.OrderTxt;
            this.Remarks = p.Remarks;
            this.RecordDeleted = p.RecordDeleted;
        }

        public int Id { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public string? Code { get; set; }
        public int? ClientId { get; set; }
        public int? ProjectTypeId { get; set; }
        public string? Address1 { get; set; }
        public string? Address2 { get; set; }
        public string? PostCode { get; set; }
        public string? PostOffice { get; set; }
        public string? State { get; set; }
        public string? Tel1 { get; set; }
        public string? Email { get; set; }
        public string? OrderTxt { get; set; }
        public string? Remarks { get; set; }
        public bool? RecordDeleted { get; set; }
    }
}
