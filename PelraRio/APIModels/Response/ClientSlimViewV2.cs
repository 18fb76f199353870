/*
 * Builds a compact client description from one of two sources. One is a Clients entity. The other
 * is an Orders row, where the ClientType picks which party's columns to read: client, haulier or
 * contractor. A view built from an order never fills Email, State, PostOffice, the phone and fax
 * numbers, or Exportable.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class ClientSlimViewV2
    {
        public ClientSlimViewV2() { }

        public ClientSlimViewV2(Clients c)
        {
            // A null client leaves Id at 0 and every other property null.
            if (c == null)
                return;
            this.Id = c.Id;
            this.RefNo = c.RefNo;
            this.Name = c.Name;
            this.Address1 = c.Address1;
            this.Address2 = c.Address2;
            this.State = c.State;
            this.PostOffice = c.PostOffice;
            this.Tel1 = c.Tel1;
            this.Tel2 = c.Tel2;
            this.Fax1 = c.Fax1;
            this.Fax2 = c.Fax2;
            this.Email = c.Email;
            this.Exportable = c.Exportable;
        }

        /// <summary>
        /// Reads the party details kept in the order's own columns, not any related client entity.
        /// </summary>
        public ClientSlimViewV2(Orders o, ClientType type)
        {
            if (o == null)
                return;
            // Any ClientType other than these three leaves the view empty.
            switch (type)
            {
                case ClientType.Client:
                    // With no id for the chosen party, the view returns empty, with Id 0, rather
                    // than partly filled.
                    if (o.ClientId == null)
                        return;
                    // The cast is reached only after the null check above, so it cannot fail.
                    this.Id = (int)o.ClientId;
                    this.RefNo = o.ClientRefNo;
                    this.Name = o.ClientName;
                    this.Address1 = o.ClientAddress1;
                    this.Address2 = o.ClientAddress2;
                    break;
                case ClientType.Haulier:
                    if (o.HaulierId == null)
                        return;
                    // The haulier branch reads no reference number, so RefNo stays null for
                    // hauliers.
                    this.Id = (int)o.HaulierId;
                    this.Name = o.HaulerName;
                    this.Address1 = o.HaulerAddress1;
                    this.Address2 = o.HaulerAddress2;
                    break;
                case ClientType.Contractor:
                    if (o.SupplierId == null)
                        return;
                    // Contractor reads the order's Supplier columns, so the view's Id is the
                    // SupplierId.
                    this.Id = (int)o.SupplierId;
                    this.RefNo = o.SupplierRefNo;
                    this.Name = o.SupplierName;
                    this.Address1 = o.SupplierAddress1;
                    this.Address2 = o.SupplierAddress2;
                    break;
            }

        }

        public int Id { get; set; }
        public int? RefNo { get; set; }
        public bool? Exportable { get; set; }
        public string Name { get; set; }
        public string? Email { get; set; }
        public string? Address1 { get; set; }
        public string? Address2 { get; set; }
        public string? State { get; set; }
        public string? PostOffice { get; set; }
        public string? Tel1 { get; set; }
        public string? Tel2 { get; set; }
        public string? Fax1 { get; set; }
        public string? Fax2 { get; set; }


    }
}
