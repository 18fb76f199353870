/*
 * Exposes a department's restriction on a client. Both sides are always filled: with a full slim
 * view when the related entity is loaded, otherwise with a stub that holds only the id.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class ClientRestrictionView
    {
        public ClientRestrictionView() { }

        public ClientRestrictionView(DepartmentClientRestrictions restriction)
        {
            // Only a null restriction leaves Client and Department null.
            if (restriction == null)
                return;
            this.Id = restriction.Id;
            this.RecordCreated = restriction.RecordCreated;
            // Example: ClientId 5 with Client not loaded gives Client { Id = 5 } and every other
            // client field null.
            if (restriction.Client != null)
                this.Client = new (restriction.Client);
            else this.Client = new() { Id = restriction.ClientId };
            if (restriction.Department != null)
                this.Department = new(restriction.Department);
            else this.Department = new() { Id = restriction.DepartmentId };
        }

        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public ClientSlimViewV2? Client { get; set; }
        public DepartmentSlimView? Department { get; set; }
    }
}
