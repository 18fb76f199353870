/*
 * Turns one activity record into a display row: when it happened, a verb chosen from its numeric
 * Type, the kind of object it touched, a short message naming that object, and the acting user's
 * name. The object is found by testing foreign keys in a fixed order: order, product, vehicle,
 * project. The first key that is set decides Object and Message.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class ActivityView
    {
        public ActivityView() { }

        public ActivityView(Activities act)
        {
            this.Date = act.RecordCreated;
            // A Type matching none of these cases leaves Action null.
            switch(act.Type)
            {
                case (int)ActionType.Create:
                case (int)ActionType.Add:
                    this.Action = "Created";
                    break;
                case (int)ActionType.Presence:
                    // Presence is compared with true, so both false and null give "Signed Out".
                    this.Action = act.Presence == true ? "Signed In" : "Signed Out";
                    break;
                case (int)ActionType.Edit:
                    this.Action = "Edited";
                    break;
            }
            // A record with several keys set is reported only by the first in this chain. If the
            // key is set but the related entity was not loaded, the ?. yields null, which
            // interpolates as empty text; for example, an unloaded order gives "Ticket # ".
            if (act.OrderId != null)
            {
                this.Object = "Ticket";
                this.Message = $"Ticket # {act.Order?.DepRunningNo}";
            }
            else if (act.ProductId != null)
            {
                this.Object = "Product";
                this.Message = $"{act.Product?.RefNo} {act.Product?.Name}";
            }
            else if (act.VehicleId != null)
            {
                this.Object = "Vehicle";
                this.Message = $"{act.Vehicle?.RefNo} {act.Vehicle?.RegNo}";
            }
            else if (act.ProjectId != null)
            {
                this.Object = "Project";
                this.Message = $"{act.Project?.RefNo} {act.Project?.Name}";
            }
            else this.Object = "System";
            // UserName stays null when there is no UserId, or when User is not loaded.
            if (act.UserId != null)
                this.UserName = act.User?.Name;
        }

        public string UserName { get; set; }
        public string Object { get; set; }
        public string Action { get; set; }
        public string Message { get; set; }
        public DateTime Date { get; set; }
    }
}
