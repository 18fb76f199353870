/*
 * Copies the ids of a client/project price-list link into a response, and wraps each related
 * entity in its own view only when that entity is loaded.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class AdvancedPriceListView
    {
        public AdvancedPriceListView() { }

        public AdvancedPriceListView(ClientsProjectsPriceLists o)
        {
            // A null source gives a view whose properties are all null, instead of throwing.
            if (o == null)
                return;
            this.PriceListId = o.PriceListId;
            this.ProjectId = o.ProjectId;
            this.ClientId = o.ClientId;
            this.DepartmentId = o.DepartmentId;
            // When a related entity is not loaded, only the matching id property carries it, and
            // the nested view stays null.
            if (o.PriceList != null) this.PriceList = new (o.PriceList);
            if (o.Client != null) this.Client = new (o.Client);
            if (o.Department != null) this.Department = new (o.Department);
        }

        public int? PriceListId { get; set; }
        public PriceListView? PriceList { get; set; }
        public int? ProjectId { get; set; }
        public int? ClientId { get; set; }
        public ClientView? Client { get; set; }
        public int? DepartmentId { get; set; }
        public DepartmentView? Department { get; set; }
    }
}
