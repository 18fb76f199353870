using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// Short project view with its identity and delivery address. ProjectViewV2 extends it.
    /// </summary>
    public class ProjectSlimViewV2
    {
        public ProjectSlimViewV2() { }

        /// <summary>
        /// A null project leaves Id at 0.
        /// </summary>
        public ProjectSlimViewV2(Projects p)
        {
            if (p == null)
                return;
            this.Id = p.Id;
            this.RefNo = p.RefNo;
            this.Name = p.Name;
            this.Code = p.Code;
            this.ClientId = p.ClientId;
            this.Address1 = p.Address1;
            this.Address2 = p.Address2;
            this.PostOffice = p.PostOffice;
            this.State = p.State;
        }

        public int Id { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public string? Code { get; set; }
        public int? ClientId { get; set; }
        public string? Address1 { get; set; }
        public string? Address2 { get; set; }
        public string? PostOffice { get; set; }
        public string? State { get; set; }
    }
}
