/*
 * Builds the full order view. The slim base copies the order's own fields, and this class adds
 * nested views for client, haulier, supplier, both projects, vehicle and order lines.
 */
using PelraRio.APIModels.Response;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Collections.Generic;

namespace PelraRio.Common.BOExtensions.ViewModels
{
    public class OrderView : OrderSlimView
    {
        public OrderView() { }
        public OrderView(Orders o) : base(o)
        {
            if (o == null)
            {
                return;
            }
            // Each nested view is created only when its related entity is loaded. An unloaded
            // relation leaves the property null rather than empty.
            if (o.Client != null)
            {
                Client = new ClientSlimViewV2(o.Client);
            }
            if (o.Project != null)
            {
                ClientProject = new ProjectSlimViewV2(o.Project);
            }
            if (o.Haulier != null)
            {
                Hauler = new ClientSlimViewV2(o.Haulier);
            }
            if (o.Supplier != null)
            {
                Supplier = new ClientSlimViewV2(o.Supplier);
            }
            if (o.SupplierProject != null)
            {
                SupplierProject = new ProjectSlimViewV2(o.SupplierProject);
            }
            if (o.Vehicle != null)
            {
                Vehicle = new VehicleSlimView(o.Vehicle);
            }
            // A null OrderLines collection leaves the property null, while a loaded empty
            // collection gives an empty list. Lines keep the order in which the entity collection
            // yields them.
            if (o.OrderLines != null)
            {
                OrderLines = new List<OrderLineSlimViewV3>();
                foreach (OrderLines d in o.OrderLines)
                {
                    OrderLines.Add(new OrderLineSlimViewV3(d));
                }
            }
        }

        /// <summary>
        /// Chains to the single-argument constructor first, so every nested view exists before
        /// TicketTotal is computed from o with the given price settings.
        /// </summary>
        public OrderView(Orders o, PriceCalculationSettings priceSettings) : this(o)
        {
            TicketTotal = o.TotalPrice(priceSettings);
        }

        public ClientSlimViewV2 Client { get; set; }
        public ClientSlimViewV2 Hauler { get; set; }
        public ClientSlimViewV2 Supplier { get; set; }
        public VehicleSlimView Vehicle { get; set; }
        public ProjectSlimViewV2 ClientProject { get; set; }
        public ProjectSlimViewV2 SupplierProject { get; set; }
        public ICollection<OrderLineSlimViewV3> OrderLines { get; set; }
    }
}
