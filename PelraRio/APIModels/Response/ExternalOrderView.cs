/*
 * Turns one weighing-system order row into a response object for the API. The row constructor
 * first copies each scalar column onto the property of the same name. It then derives OrderId and
 * LicensePlate from values already copied, which is why those two assignments come after the
 * copies. Last, it builds a nested ProductView and a list of service-product views from the row's
 * navigation data, when that data is present. The parameterless path leaves all of this to whoever
 * fills the properties.
 */
using System;
using System.Collections.Generic;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// Flat response copy of one ExternalOrders row, plus a nested product view and a list of
    /// service-product views built from its navigation data.
    /// </summary>
    public class ExternalOrderView
    {
        /// <summary>
        /// The parameterless constructor keeps the type creatable by model binding and serializers,
        /// which then fill the properties themselves.
        /// </summary>
        public ExternalOrderView() { }
        /// <summary>
        /// The nested objects are new view instances and a new list. The response therefore never
        /// exposes the row's own Product object or its ProjectsTransportProducts collection, only
        /// what the view constructors put into the new objects.
        /// </summary>
        public ExternalOrderView(ExternalOrders e)
        {
            // A null row gives an object with every property at its default value, not an
            // exception, so callers can map optional rows without checking first.
            if (e == null) return;

            // Id is copied first among the fields the constructor reads back later. The OrderId
            // assignment below reads this property, not the row, so this line must run before it.
            Id = e.Id;
            RecordCreated = e.RecordCreated;
            RecordEdited = e.RecordEdited;
            RecordType = e.RecordType;
            RecordNumber = e.RecordNumber;
            RecordInfo = e.RecordInfo;
            GroupOrderNo = e.GroupOrderNo;
            GroupOrderComments = e.GroupOrderComments;
            OrderNo = e.OrderNo;
            OrderComments = e.OrderComments;
            OrderLineNo = e.OrderLineNo;
            LineComments = e.LineComments;
            SupplierRefNo = e.SupplierRefNo;
            SupplierName = e.SupplierName;
            SupplierAddress1 = e.SupplierAddress1;
            SupplierAddress2 = e.SupplierAddress2;
            SupplierPostNo = e.SupplierPostNo;
            SupplierPostOffice = e.SupplierPostOffice;
            SupplierPhone = e.SupplierPhone;
            SupplierFax = e.SupplierFax;
            SupplierProjectRefNo = e.SupplierProjectRefNo;
            SupplierProjectName = e.SupplierProjectName;
            SupplierProjectAddress1 = e.SupplierProjectAddress1;
            SupplierProjectAddress2 = e.SupplierProjectAddress2;
            SupplierProjectPostNo = e.SupplierProjectPostNo;
            SupplierProjectPostOffice = e.SupplierProjectPostOffice;
            SupplierProjectPhone = e.SupplierProjectPhone;
            SupplierProjectFax = e.SupplierProjectFax;
            // The RefNo columns are nullable ints copied unchanged. A row with no client reference
            // gives null here, not 0.
            ClientRefNo = e.ClientRefNo;
            ClientName = e.ClientName;
            ClientAddress1 = e.ClientAddress1;
            ClientAddress2 = e.ClientAddress2;
            ClientPostNo = e.ClientPostNo;
            ClientPostOffice = e.ClientPostOffice;
            ClientPhone = e.ClientPhone;
            ClientFax = e.ClientFax;
            ClientEmail = e.ClientEmail;
            ClientProjectRefNo = e.ClientProjectRefNo;
            ClientProjectName = e.ClientProjectName;
            ClientProjectAddress1 = e.ClientProjectAddress1;
            ClientProjectAddress2 = e.ClientProjectAddress2;
            ClientProjectPostNo = e.ClientProjectPostNo;
            ClientProjectPostOffice = e.ClientProjectPostOffice;
            ClientProjectPhone = e.ClientProjectPhone;
            ClientProjectFax = e.ClientProjectFax;
            ClientProjectEmail = e.ClientProjectEmail;
            ClientProjectType = e.ClientProjectType;
            HaulierRefNo = e.HaulierRefNo;
            HaulierName = e.HaulierName;
            HaulierAddress1 = e.HaulierAddress1;
            HaulierAddress2 = e.HaulierAddress2;
            HaulierPostNo = e.HaulierPostNo;
            HaulierPostOffice = e.HaulierPostNo;
            HaulierPostOffice = e.HaulierPostOffice;
            HaulierPhone = e.HaulierPhone;
            HaulierFax = e.HaulierFax;
            // DeliveryDate is nullable. A row with no date reaches the client as null, not as
            // DateTime.MinValue.
            DeliveryDate = e.DeliveryDate;
            ProductRefNo = e.ProductRefNo;
            ProductName = e.ProductName;
            OrderedQuantity = e.OrderedQuantity;
            VehicleRefNo = e.VehicleRefNo;
            // VehicleRegNo must be assigned before the LicensePlate line below, which reads it
            // back from this view. Placed after that line, LicensePlate would get null.
            VehicleRegNo = e.VehicleRegNo;
            DriverName = e.DriverName;
            TrailerNo = e.TrailerNo;
            ChamberNo = e.ChamberNo;
            // Both weights are copied raw and the view derives no net weight from them. A row with
            // WeightIn 12000 and WeightOut 4500 reaches the client as those two values, and any
            // difference is left to the client.
            WeightIn = e.WeightIn;
            WeightOut = e.WeightOut;
            TimeIn = e.TimeIn;
            TimOut = e.TimOut;
            RecordStatus = e.RecordStatus;
            Transport = e.Transport;
            CardNo = e.CardNo;
            // Processed is copied as an ExternalOrderStatus value, so the view always carries the
            // same status member as the row.
            Processed = e.Processed;
            // The Id columns are copied alongside the RefNo columns, and neither is derived from
            // the other. For example, ClientId and ClientRefNo can hold unrelated numbers, and
            // both are passed through.
            VehicleId = e.VehicleId;
            ClientId = e.ClientId;
            ProjectId = e.ProjectId;
            SupplierId = e.SupplierId;
            SupplierProjectId = e.SupplierProjectId;
            HaulierId = e.HaulierId;
            ProductId = e.ProductId;
            // AllowMultipleUse keeps all three states of the row: null, true and false.
            AllowMultipleUse = e.AllowMultipleUse;
            ReturnVehicleId = e.ReturnVehicleId;
            ReturnVehicleRegNo = e.ReturnVehicleRegNo;
            ReturnDate = e.ReturnDate;
            // ExternalData is passed on as the row's string, without parsing or checking its
            // contents.
            ExternalData = e.ExternalData;
            CompanyID = e.CompanyID;
            // ProductUnitPrice is copied on its own. No line total is computed from it and
            // OrderedQuantity.
            ProductUnitPrice = e.ProductUnitPrice;

            // OrderId mirrors Id so clients can read the key under either name. It must stay after
            // the Id assignment, because placed earlier it would copy 0.
            OrderId = Id;
            // LicensePlate is read from this view's own property, not from the row, so it only
            // holds what VehicleRegNo holds at this point.
            LicensePlate = VehicleRegNo;

            // Product stays null when the row has no loaded product, so clients must handle a
            // missing object.
            if (e.Product != null)
            { Product = new ProductView(e.Product);  }

            // ServiceProducts stays null, not an empty list, both when the collection is not
            // loaded and when it has no items. Clients see one absent value for either case.
            if (e.ProjectsTransportProducts != null && e.ProjectsTransportProducts.Count>0)
            {
                // The list is only created inside this guard. So a view built from a row holds
                // either null or a list with at least one item here.
                ServiceProducts = new List<ExternalOrderServiceProductView>();
                // One view is created per transport product, in the collection's own order.
                foreach (var sp in e.ProjectsTransportProducts)
                { ServiceProducts.Add(new ExternalOrderServiceProductView(sp)); }
            } 
        }
        
        /// <summary>
        /// OrderId and LicensePlate are filled from other properties of this view, not directly
        /// from the row.
        /// </summary>
        public int OrderId { get; set; }
        public string LicensePlate { get; set; }
        /// <summary>
        /// Id stays 0 when the view is built from a null row or through the parameterless
        /// constructor. So does OrderId, which copies it.
        /// </summary>
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public string RecordType { get; set; }
        public string RecordNumber { get; set; }
        public string RecordInfo { get; set; }
        public string GroupOrderNo { get; set; }
        public string GroupOrderComments { get; set; }
        public string OrderNo { get; set; }
        public string OrderComments { get; set; }
        public string OrderLineNo { get; set; }
        public string LineComments { get; set; }
        public int? SupplierRefNo { get; set; }
        public string SupplierName { get; set; }
        public string SupplierAddress1 { get; set; }
        public string SupplierAddress2 { get; set; }
        public string SupplierPostNo { get; set; }
        public string SupplierPostOffice { get; set; }
        public string SupplierPhone { get; set; }
        public string SupplierFax { get; set; }
        public int? SupplierProjectRefNo { get; set; }
        public string SupplierProjectName { get; set; }
        public string SupplierProjectAddress1 { get; set; }
        public string SupplierProjectAddress2 { get; set; }
        public string SupplierProjectPostNo { get; set; }
        public string SupplierProjectPostOffice { get; set; }
        public string SupplierProjectPhone { get; set; }
        public string SupplierProjectFax { get; set; }
        public int? ClientRefNo { get; set; }
        public string ClientName { get; set; }
        public string ClientAddress1 { get; set; }
        public string ClientAddress2 { get; set; }
        public string ClientPostNo { get; set; }
        public string ClientPostOffice { get; set; }
        public string ClientPhone { get; set; }
        public string ClientFax { get; set; }
        public string ClientEmail { get; set; }
        public int? ClientProjectRefNo { get; set; }
        public string ClientProjectName { get; set; }
        public string ClientProjectAddress1 { get; set; }
        public string ClientProjectAddress2 { get; set; }
        public string ClientProjectPostNo { get; set; }
        public string ClientProjectPostOffice { get; set; }
        public string ClientProjectPhone { get; set; }
        public string ClientProjectFax { get; set; }
        public string ClientProjectEmail { get; set; }
        public string ClientProjectType { get; set; }
        public int? HaulierRefNo { get; set; }
        public string HaulierName { get; set; }
        public string HaulierAddress1 { get; set; }
        public string HaulierAddress2 { get; set; }
        public string HaulierPostNo { get; set; }
        public string HaulierPostOffice { get; set; }
        public string HaulierPhone { get; set; }
        public string HaulierFax { get; set; }
        /// <summary>
        /// A null DeliveryDate means the row had no date, or that the view was not built from a
        /// row.
        /// </summary>
        public DateTime? DeliveryDate { get; set; }
        public int? ProductRefNo { get; set; }  // Prodnumber
        public string ProductName { get; set; }
        /// <summary>
        /// OrderedQuantity is a nullable decimal, so fractional quantities pass through without
        /// rounding.
        /// </summary>
        public decimal? OrderedQuantity { get; set; }
        public int? VehicleRefNo { get; set; }
        public string VehicleRegNo { get; set; }
        public string DriverName { get; set; }
        public string TrailerNo { get; set; }
        public string ChamberNo { get; set; }
        public decimal? WeightIn { get; set; }
        public decimal? WeightOut { get; set; }
        public DateTime? TimeIn { get; set; }
        public DateTime? TimOut { get; set; }
        public string RecordStatus { get; set; }
        public string Transport { get; set; }
        public int? CardNo { get; set; }
        /// <summary>
        /// Processed is a non-nullable enum. On a null row it keeps the enum's default value rather
        /// than becoming null.
        /// </summary>
        public ExternalOrderStatus Processed { get; set; }
        public int? VehicleId { get; set; }
        public int? ClientId { get; set; }
        public int? ProjectId { get; set; }
        public int? SupplierId { get; set; }
        public int? SupplierProjectId { get; set; }
        public int? HaulierId { get; set; }
        public int? ProductId { get; set; }
        /// <summary>
        /// A null here can mean the row held no value or the view was not built from a row. Clients
        /// cannot tell these cases apart.
        /// </summary>
        public bool? AllowMultipleUse { get; set; }
        public int? ReturnVehicleId { get; set; }
        public string ReturnVehicleRegNo { get; set; }
        public DateTime? ReturnDate { get; set; }
        public string ExternalData { get; set; }
        public int? CompanyID { get; set; }
        public decimal? ProductUnitPrice { get; set; }
        /// <summary>
        /// The setter accepts any list, including an empty one. The rule of null or non-empty only
        /// holds for views made by the row constructor.
        /// </summary>
        public List<ExternalOrderServiceProductView> ServiceProducts { get; set; }
        /// <summary>
        /// Product is null both when the row had no loaded product and when the view came from the
        /// parameterless constructor without a later assignment.
        /// </summary>
        public ProductView Product { get; set; }

   

    }
}
