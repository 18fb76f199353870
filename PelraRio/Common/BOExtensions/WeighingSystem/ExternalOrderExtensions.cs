/*
 * Maps order requests onto ExternalOrders entities and fills in missing party, project, product
 * and vehicle details from the weighing database. It also checks that the order's foreign ids
 * exist and soft-deletes orders. CreateFromRequest builds a new order, assigns or checks its order
 * number and creates its service product lines. UpdateAllFields copies a request over an existing
 * order, updates or appends service lines by Id, and then runs SetDefaultValues. SetDefaultValues
 * and Validate query the context once for each id that is set, and none of these methods call
 * SaveChanges, so changes stay on the entity until the context is saved.
 */
using Microsoft.EntityFrameworkCore;

using Newtonsoft.Json;

using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Extensions;

using System.Data;

namespace PelraRio.Common.BOExtensions.WeighingSystem;

public static class ExternalOrderExtensions
{
    /// <summary>
    /// Appends a service line with no Id, so it becomes a new row when saved, and creates the list
    /// first if it is null. A missing price or quantity becomes 0: an item with ProductUnitPrice
    /// 12.5 and no Quantity is stored with UnitPrice 12.5 and Amount 0. CreateFromRequest instead
    /// defaults Amount to 1 and looks the price up.
    /// </summary>
    public static void AddServiceProduct(this ExternalOrders self, APIModels.Request.ExternalOrderServiceProduct svcItm)
    {
        self.ProjectsTransportProducts ??= new List<ProjectsTransportProducts>();
        self.ProjectsTransportProducts.Add(new()
        {
            RecordCreated = DateTime.UtcNow,
            RecordEdited = DateTime.UtcNow,
            RecordDeleted = false,
            ProductId = svcItm.ProductId,
            UnitPrice = svcItm.ProductUnitPrice.GetValueOrDefault(),
            Amount = svcItm.Quantity.GetValueOrDefault()
        });
    }
    /// <summary>
    /// Finds the line by Id in the in-memory ProjectsTransportProducts collection, so that
    /// collection must already be loaded with the order; no query is made. Id must have a value,
    /// which UpdateAllFields checks before calling. An unknown Id throws InvalidInputException, but
    /// lines changed or added by earlier items in the same loop stay changed.
    /// </summary>
    public static void UpdateServiceProduct(this ExternalOrders self, APIModels.Request.ExternalOrderServiceProduct svcItm)
    {
        var svcProd = self.ProjectsTransportProducts.FirstOrDefault(svcProduct => svcProduct.Id == svcItm.Id!.Value);
        if (svcProd == null)
            throw new InvalidInputException($"Extenral Order ${self.Id} does not have Service Product Line ID {svcItm.Id} associated");
        // Uses the same defaults as AddServiceProduct, so a null price or quantity in the request
        // sets the existing line to 0. RecordCreated keeps its original value.
        svcProd.ProductId = svcItm.ProductId;
        svcProd.UnitPrice = svcItm.ProductUnitPrice.GetValueOrDefault();
        svcProd.Amount = svcItm.Quantity.GetValueOrDefault();
        svcProd.RecordEdited = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites every scalar field of an existing order with the request's value, even when that
    /// value is null, so an omitted field is cleared rather than kept. Service lines with an Id are
    /// updated and lines without one are appended; lines the request does not mention are left as
    /// they are. OrderNo is copied without the duplicate check that CreateFromRequest makes, and a
    /// blank value gets a new number in SetDefaultValues.
    /// </summary>
    public static void UpdateAllFields(
        this ExternalOrders self,
        ModifyExternalOrderRequest request,
        WeighingSystemContext w8Ctx)
    {
        // Whatever is set here is replaced by DateTime.UtcNow when SetDefaultValues runs at the
        // end of this method, so the stored edit time is the time of the update.
        self.RecordEdited = request.RecordCreated ?? DateTime.UtcNow;
        // Any update clears the soft-delete flag that Delete sets, so modifying a deleted order
        // brings it back.
        self.RecordDeleted = false;
        self.RecordType = request.RecordType;
        self.RecordNumber = request.RecordNumber;
        self.RecordInfo = request.RecordInfo;
        self.GroupOrderNo = request.GroupOrderNo;
        self.GroupOrderComments = request.GroupOrderComments;
        self.OrderNo = request.OrderNo;
        self.OrderComments = request.OrderComments;
        self.OrderLineNo = request.OrderLineNo;
        self.LineComments = request.LineComments;
        self.SupplierId = request.SupplierId;
        self.SupplierName = request.SupplierName;
        self.SupplierAddress1 = request.SupplierAddress1;
        self.SupplierAddress2 = request.SupplierAddress2;
        self.SupplierPostNo = request.SupplierPostNo;
        self.SupplierPostOffice = request.SupplierPostOffice;
        self.SupplierPhone = request.SupplierPhone;
        self.SupplierFax = request.SupplierFax;
        self.SupplierProjectId = request.SupplierProjectId;
        self.SupplierProjectName = request.SupplierProjectName;
        self.SupplierProjectAddress1 = request.SupplierProjectAddress1;
        self.SupplierProjectAddress2 = request.SupplierProjectAddress2;
        self.SupplierProjectPostNo = request.SupplierProjectPostNo;
        self.SupplierProjectPostOffice = request.SupplierProjectPostOffice;
        self.SupplierProjectPhone = request.SupplierProjectPhone;
        self.SupplierProjectFax = request.SupplierProjectFax;
        self.ClientId = request.ClientId;
        self.ClientName = request.ClientName;
        self.ClientAddress1 = request.ClientAddress1;
        self.ClientAddress2 = request.ClientAddress2;
        self.ClientPostNo = request.ClientPostNo;
        self.ClientPostOffice = request.ClientPostOffice;
        self.ClientPhone = request.ClientPhone;
        self.ClientFax = request.ClientFax;
        self.ClientEmail = request.ClientEmail;
        self.ProjectId = request.ProjectId;
        self.ClientProjectName = request.ClientProjectName;
        self.ClientProjectAddress1 = request.ClientProjectAddress1;
        self.ClientProjectAddress2 = request.ClientProjectAddress2;
        self.ClientProjectPostNo = request.ClientProjectPostNo;
        self.ClientProjectPostOffice = request.ClientProjectPostOffice;
        self.ClientProjectPhone = request.ClientProjectPhone;
        self.ClientProjectFax = request.ClientProjectFax;
        self.ClientProjectEmail = request.ClientProjectEmail;
        self.ClientProjectType = request.ClientProjectType;
        self.HaulierId = request.HaulierId;
        self.HaulierName = request.HaulierName;
        self.HaulierAddress1 = request.HaulierAddress1;
        self.HaulierAddress2 = request.HaulierAddress2;
        self.HaulierPostNo = request.HaulierPostNo;
        self.HaulierPostOffice = request.HaulierPostOffice;
        self.HaulierPhone = request.HaulierPhone;
        self.HaulierFax = request.HaulierFax;
        self.DeliveryDate = request.DeliveryDate;
        self.ProductId = request.ProductId;
        self.ProductName = request.ProductName;
        self.OrderedQuantity = request.OrderedQuantity;
        self.VehicleId = request.VehicleId;
        self.VehicleRegNo = request.VehicleRegNo;
        self.DriverName = request.DriverName;
        self.TrailerNo = request.TrailerNo;
        self.ChamberNo = request.ChamberNo;
        self.WeightIn = request.WeightIn;
        self.WeightOut = request.WeightOut;
        self.TimeIn = request.TimeIn;
        self.TimOut = request.TimeOut;
        self.RecordStatus = request.RecordStatus;
        self.Transport = request.Transport;
        self.CardNo = request.CardNo;
        self.Processed = request.Processed;
        self.AllowMultipleUse = request.AllowMultipleUse;
        self.ReturnVehicleId = request.ReturnVehicleId;
        self.ReturnVehicleRegNo = request.ReturnVehicleRegNo;
        self.ReturnDate = request.ReturnDate;
        self.ExternalData = request.ExternalData;
        self.CompanyID = request.CompanyID;
        self.ProductUnitPrice = request.ProductUnitPrice;

        // A null or empty ServiceProducts list leaves the existing lines untouched.
        if(request.ServiceProducts != null && request.ServiceProducts.Count > 0)
        {
            foreach(var svcItm in request.ServiceProducts)
            {
                if(svcItm.Id.HasValue)
                    UpdateServiceProduct(self, svcItm);
                else
                    AddServiceProduct(self, svcItm);
            }
        }

        // Runs after every field has been copied, so the lookups fill only the fields the request
        // left null or empty, and the RefNo fields are refreshed from the ids now on the order.
        self.SetDefaultValues(w8Ctx);
    }

    /// <summary>
    /// Stamps the timestamps, then for each id that is set loads the matching row and copies its
    /// details into the order. Name, address, phone, fax and email fields are filled only when
    /// empty, so values the caller sent take precedence. RefNo fields and VehicleRegNo are always
    /// overwritten and become null when the id matches no row. The PostOffice fields are never
    /// filled here.
    /// </summary>
    public static void SetDefaultValues(this ExternalOrders self, WeighingSystemContext w8Ctx)
    {
        // DateTime.MinValue is the value of an unset DateTime, so a fresh entity gets the current
        // time while an existing order keeps its creation time.
        self.RecordCreated = self.RecordCreated == DateTime.MinValue ? DateTime.UtcNow : self.RecordCreated;
        self.RecordEdited = DateTime.UtcNow;

        // Pull in data from respective support tables
        if (self.VehicleId != null)
        {
            var vehicle = w8Ctx
                .Vehicles
                .Where(opt => opt.Id == self.VehicleId)
                .Select(opt => new { opt.RegNo, opt.RefNo })
                .FirstOrDefault();
            self.VehicleRefNo = vehicle?.RefNo;
            // VehicleRegNo is replaced even when the request supplied one; with a VehicleId that
            // matches no vehicle it becomes null.
            self.VehicleRegNo = vehicle?.RegNo;
        }
        if (self.ClientId != null)
        {
            // ClientPostNo is filled from the PostCode value of the related post code row, not
            // from a column on the client itself.
            var client = w8Ctx
                .Clients
                .Include(opt => opt.PostCode)
                .Where(opt => opt.Id == self.ClientId)
                .Select(opt => new {
                    opt.RefNo,
                    opt.Name,
                    opt.Address1,
                    opt.Address2,
                    PostCode = opt.PostCode!.PostCode,
                    Tel1 = opt.Tel1,
                    Fax1 = opt.Fax1,
                    opt.Email
                })
                .FirstOrDefault();
            self.ClientRefNo = client?.RefNo;
            // If the request sent an empty ClientName and the client row's Name is "North Yard",
            // ClientName becomes "North Yard". If the request sent "Depot 2", "Depot 2" is kept.
            self.ClientName = string.IsNullOrEmpty(self.ClientName) ? client?.Name : self.ClientName;
            self.ClientAddress1 = string.IsNullOrEmpty(self.ClientAddress1) ? client?.Address1 : self.ClientAddress1;
            self.ClientAddress2 = string.IsNullOrEmpty(self.ClientAddress2) ? client?.Address2 : self.ClientAddress2;
            self.ClientPostNo = string.IsNullOrEmpty(self.ClientPostNo) ? client?.PostCode : self.ClientPostNo;
            self.ClientPhone = string.IsNullOrEmpty(self.ClientPhone) ? client?.Tel1 : self.ClientPhone;
            self.ClientFax = string.IsNullOrEmpty(self.ClientFax) ? client?.Fax1 : self.ClientFax;
            self.ClientEmail = string.IsNullOrEmpty(self.ClientEmail) ? client?.Email : self.ClientEmail;
        }
        if (self.ProjectId != null)
        {
            // Follows the same pattern as the client block but reads from Projects. Type is the
            // name of the project type, or null when the project has no type.
            var project = w8Ctx
                .Projects
                .Include(opt => opt.ProjectType)
                .Where(opt => opt.Id == self.ProjectId)
                .Select(opt => new {
                    opt.RefNo,
                    opt.Name,
                    opt.Address1,
                    opt.Address2,
                    opt.PostCode,
                    opt.Tel1,
                    opt.Fax,
                    opt.Email,
                    Type = opt.ProjectType == null ? default : opt.ProjectType!.Name
                })
                .FirstOrDefault();
            self.ClientProjectRefNo = project?.RefNo;
            self.ClientProjectName = string.IsNullOrEmpty(self.ClientProjectName) ? project?.Name : self.ClientProjectName;
            self.ClientProjectAddress1 = string.IsNullOrEmpty(self.ClientProjectAddress1) ? project?.Address1 : self.ClientProjectAddress1;
            self.ClientProjectAddress2 = string.IsNullOrEmpty(self.ClientProjectAddress2) ? project?.Address2 : self.ClientProjectAddress2;
            self.ClientProjectPostNo = string.IsNullOrEmpty(self.ClientProjectPostNo) ? project?.PostCode : self.ClientProjectPostNo;
            self.ClientProjectPhone = string.IsNullOrEmpty(self.ClientProjectPhone) ? project?.Tel1 : self.ClientProjectPhone;
            self.ClientProjectFax = string.IsNullOrEmpty(self.ClientProjectFax) ? project?.Fax : self.ClientProjectFax;
            self.ClientProjectEmail = string.IsNullOrEmpty(self.ClientProjectEmail) ? project?.Email : self.ClientProjectEmail;
            self.ClientProjectType = string.IsNullOrEmpty(self.ClientProjectType) ? project?.Type : self.ClientProjectType;
        }
        if (self.SupplierId != null)
        {
            // Suppliers are looked up in the Clients table, like clients and hauliers. No email is
            // selected, so no supplier email is filled.
            var supplier = w8Ctx
                .Clients
                .Include(opt => opt.PostCode)
                .Where(opt => opt.Id == self.SupplierId)
                .Select(opt => new {
                    opt.RefNo,
                    opt.Name,
                    opt.Address1,
                    opt.Address2,
                    PostCode = opt.PostCode!.PostCode,
                    opt.Tel1,
                    opt.Fax1
                })
                .FirstOrDefault();
            self.SupplierRefNo = supplier?.RefNo;
            self.SupplierName = string.IsNullOrEmpty(self.SupplierName) ? supplier?.Name : self.SupplierName;
            self.SupplierAddress1 = string.IsNullOrEmpty(self.SupplierAddress1) ? supplier?.Address1 : self.SupplierAddress1;
            self.SupplierAddress2 = string.IsNullOrEmpty(self.SupplierAddress2) ? supplier?.Address2 : self.SupplierAddress2;
            self.SupplierPostNo = string.IsNullOrEmpty(self.SupplierPostNo) ? supplier?.PostCode : self.SupplierPostNo;
            self.SupplierPhone = string.IsNullOrEmpty(self.SupplierPhone) ? supplier?.Tel1 : self.SupplierPhone;
            self.SupplierFax = string.IsNullOrEmpty(self.SupplierFax) ? supplier?.Fax1 : self.SupplierFax;
        }
        if (self.SupplierProjectId != null)
        {
            // Supplier projects come from Projects, like client projects. Email and Type are
            // selected, but only the fields below are copied onto the order.
            var supplierProject = w8Ctx
                .Projects
                .Include(opt => opt.ProjectType)
                .Where(opt => opt.Id == self.SupplierProjectId)
                .Select(opt => new {
                    opt.RefNo,
                    opt.Name,
                    opt.Address1,
                    opt.Address2,
                    opt.PostCode,
                    opt.Tel1,
                    opt.Fax,
                    opt.Email,
                    Type = opt.ProjectType == null ? default : opt.ProjectType!.Name
                })
                .FirstOrDefault();
            self.SupplierProjectRefNo = supplierProject?.RefNo;
            self.SupplierProjectName = string.IsNullOrEmpty(self.SupplierProjectName) ? supplierProject?.Name : self.SupplierProjectName;
            self.SupplierProjectAddress1 = string.IsNullOrEmpty(self.SupplierProjectAddress1) ? supplierProject?.Address1 : self.SupplierProjectAddress1;
            self.SupplierProjectAddress2 = string.IsNullOrEmpty(self.SupplierProjectAddress2) ? supplierProject?.Address2 : self.SupplierProjectAddress2;
            self.SupplierProjectPostNo = string.IsNullOrEmpty(self.SupplierProjectPostNo) ? supplierProject?.PostCode : self.SupplierProjectPostNo;
            self.SupplierProjectPhone = string.IsNullOrEmpty(self.SupplierProjectPhone) ? supplierProject?.Tel1 : self.SupplierProjectPhone;
            self.SupplierProjectFax = string.IsNullOrEmpty(self.SupplierProjectFax) ? supplierProject?.Fax : self.SupplierProjectFax;
        }
        if (self.HaulierId != null)
        {
            // Hauliers also come from the Clients table. Their post code is read through the same
            // navigation as for clients.
            var haulier = w8Ctx
                .Clients
                .Include(opt => opt.PostCode)
                .Where(opt => opt.Id == self.HaulierId)
                .Select(opt => new {
                    opt.RefNo,
                    opt.Name,
                    opt.Address1,
                    opt.Address2,
                    opt.PostCode!.PostCode,
                    opt.Tel1,
                    opt.Fax1
                })
                .FirstOrDefault();
            self.HaulierRefNo = haulier?.RefNo;
            self.HaulierName = string.IsNullOrEmpty(self.HaulierName) ? haulier?.Name : self.HaulierName;
            self.HaulierAddress1 = string.IsNullOrEmpty(self.HaulierAddress1) ? haulier?.Address1 : self.HaulierAddress1;
            self.HaulierAddress2 = string.IsNullOrEmpty(self.HaulierAddress2) ? haulier?.Address2 : self.HaulierAddress2;
            self.HaulierPostNo = string.IsNullOrEmpty(self.HaulierPostNo) ? haulier?.PostCode : self.HaulierPostNo;
            self.HaulierPhone = string.IsNullOrEmpty(self.HaulierPhone) ? haulier?.Tel1 : self.HaulierPhone;
            self.HaulierFax = string.IsNullOrEmpty(self.HaulierFax) ? haulier?.Fax1 : self.HaulierFax;
        }
        if (self.ProductId != null)
        {
            var product = w8Ctx
                .Products
                .Where(opt => opt.Id == self.ProductId)
                .Select(opt => new { opt.RefNo, opt.Name })
                .FirstOrDefault();
            // ProductName is filled only when it is empty, while ProductRefNo is always replaced.
            // ProductUnitPrice is never touched here.
            self.ProductName = string.IsNullOrEmpty(self.ProductName) ? product?.Name : self.ProductName;
            self.ProductRefNo = product?.RefNo;
        }
        // IsNullOrEmpty keeps a whitespace-only OrderNo here, whereas CreateFromRequest uses
        // IsNullOrWhiteSpace and would replace it.
        if (string.IsNullOrEmpty(self.OrderNo))
        {
            // Used when no order number was supplied. It takes the highest numeric order number cast
            // to an integer and adds one, so a highest value of 41 gives "42" and an empty table gives
            // "1". It looks across all companies, and the value is read before the row is saved.
            self.OrderNo = w8Ctx.Database.ExecuteScalar<string>("SELECT ISNULL(MAX(CAST(OrderNo AS INT)), 0) + 1 FROM ExternalOrders WHERE ISNUMERIC(OrderNo) = 1");
        }
    }

    /// <summary>
    /// Checks each foreign id that has a value with one existence query, in a fixed order, and
    /// throws EntityValidationException for the first id that matches no row; null ids pass.
    /// Supplier and haulier ids are checked against Clients, and supplier project ids against
    /// Projects. Each service line is then passed to its own Validate. This method assigns nothing
    /// to the order.
    /// </summary>
    public static void Validate(this ExternalOrders self, WeighingSystemContext w8Ctx)
    {
        if (self.CompanyID.HasValue && !w8Ctx.Companies.Any(comp => comp.Id == self.CompanyID.Value))
        {
            throw new EntityValidationException($"CompanyID {self.CompanyID} does not exist");
        }
        if (self.VehicleId.HasValue && !w8Ctx.Vehicles.Any(opt => opt.Id == self.VehicleId))
        {
            throw new EntityValidationException($"VehicleId {self.VehicleId} does not exist");
        }
        if (self.ClientId.HasValue && !w8Ctx.Clients.Any(opt => opt.Id == self.ClientId))
        {
            throw new EntityValidationException($"ClientId {self.ClientId} does not exist");
        }
        if (self.ProjectId.HasValue && !w8Ctx.Projects.Any(opt => opt.Id == self.ProjectId))
        {
            throw new EntityValidationException($"ProjectId {self.ProjectId} does not exist");
        }
        if (self.SupplierId.HasValue && !w8Ctx.Clients.Any(opt => opt.Id == self.SupplierId))
        {
            throw new EntityValidationException($"SupplierId {self.SupplierId} does not exist");
        }
        if (self.SupplierProjectId.HasValue && !w8Ctx.Projects.Any(opt => opt.Id == self.SupplierProjectId))
        {
            throw new EntityValidationException($"SupplierProjectId {self.SupplierProjectId} does not exist");
        }
        if (self.HaulierId.HasValue && !w8Ctx.Clients.Any(opt => opt.Id == self.HaulierId))
        {
            throw new EntityValidationException($"HaulierId {self.HaulierId} does not exist");
        }
        if (self.ProductId.HasValue && !w8Ctx.Products.Any(opt => opt.Id == self.ProductId))
        {
            throw new EntityValidationException($"ProductId {self.ProductId} does not exist");
        }
        // A null collection, as on an order created without service products, skips line
        // validation.
        if (self.ProjectsTransportProducts != null)
        {
            foreach (ProjectsTransportProducts ptp in self.ProjectsTransportProducts)
            {
                ptp.Validate(w8Ctx);
            }
        }
    }
    /// <summary>
    /// Fills the entity from the request and returns the same instance, so calls can be chained.
    /// When request.RecordCreated is missing it is set on the request object itself, and both
    /// timestamps and every service line share that one value. The lookups of SetDefaultValues and
    /// the checks of Validate are not run here.
    /// </summary>
    public static ExternalOrders CreateFromRequest(this ExternalOrders self, ModifyExternalOrderRequest request, WeighingSystemContext w8Ctx)
    {
        // The ??= writes back into the request, so the later casts of request.RecordCreated in the
        // service line block never see null.
        request.RecordCreated ??= DateTime.UtcNow;
        self.RecordCreated = request.RecordCreated.Value;
        self.RecordEdited = request.RecordCreated.Value;
        self.RecordDeleted = false;
        self.RecordType = request.RecordType;
        self.RecordNumber = request.RecordNumber;
        self.RecordInfo = request.RecordInfo;
        self.GroupOrderNo = request.GroupOrderNo;
        self.GroupOrderComments = request.GroupOrderComments;
        self.OrderComments = request.OrderComments;
        self.OrderLineNo = request.OrderLineNo;
        self.LineComments = request.LineComments;
        self.SupplierId = request.SupplierId;
        self.SupplierName = request.SupplierName;
        self.SupplierAddress1 = request.SupplierAddress1;
        self.SupplierAddress2 = request.SupplierAddress2;
        self.SupplierPostNo = request.SupplierPostNo;
        self.SupplierPostOffice = request.SupplierPostOffice;
        self.SupplierPhone = request.SupplierPhone;
        self.SupplierFax = request.SupplierFax;
        self.SupplierProjectId = request.SupplierProjectId;
        self.SupplierProjectName = request.SupplierProjectName;
        self.SupplierProjectAddress1 = request.SupplierProjectAddress1;
        self.SupplierProjectAddress2 = request.SupplierProjectAddress2;
        self.SupplierProjectPostNo = request.SupplierProjectPostNo;
        self.SupplierProjectPostOffice = request.SupplierProjectPostOffice;
        self.SupplierProjectPhone = request.SupplierProjectPhone;
        self.SupplierProjectFax = request.SupplierProjectFax;
        self.ClientId = request.ClientId;
        self.ClientName = request.ClientName;
        self.ClientAddress1 = request.ClientAddress1;
        self.ClientAddress2 = request.ClientAddress2;
        self.ClientPostNo = request.ClientPostNo;
        self.ClientPostOffice = request.ClientPostOffice;
        self.ClientPhone = request.ClientPhone;
        self.ClientFax = request.ClientFax;
        self.ClientEmail = request.ClientEmail;
        self.ProjectId = request.ProjectId;
        self.ClientProjectName = request.ClientProjectName;
        self.ClientProjectAddress1 = request.ClientProjectAddress1;
        self.ClientProjectAddress2 = request.ClientProjectAddress2;
        self.ClientProjectPostNo = request.ClientProjectPostNo;
        self.ClientProjectPostOffice = request.ClientProjectPostOffice;
        self.ClientProjectPhone = request.ClientProjectPhone;
        self.ClientProjectFax = request.ClientProjectFax;
        self.ClientProjectEmail = request.ClientProjectEmail;
        self.ClientProjectType = request.ClientProjectType;
        self.HaulierId = request.HaulierId;
        self.HaulierName = request.HaulierName;
        self.HaulierAddress1 = request.HaulierAddress1;
        self.HaulierAddress2 = request.HaulierAddress2;
        self.HaulierPostNo = request.HaulierPostNo;
        self.HaulierPostOffice = request.HaulierPostOffice;
        self.HaulierPhone = request.HaulierPhone;
        self.HaulierFax = request.HaulierFax;
        self.DeliveryDate = request.DeliveryDate;
        self.ProductId = request.ProductId;
        self.ProductName = request.ProductName;
        self.OrderedQuantity = request.OrderedQuantity;
        self.VehicleId = request.VehicleId;
        self.VehicleRegNo = request.VehicleRegNo;
        self.DriverName = request.DriverName;
        self.TrailerNo = request.TrailerNo;
        self.ChamberNo = request.ChamberNo;
        self.WeightIn = request.WeightIn;
        self.WeightOut = request.WeightOut;
        self.TimeIn = request.TimeIn;
        self.TimOut = request.TimeOut;
        self.RecordStatus = request.RecordStatus;
        self.Transport = request.Transport;
        self.CardNo = request.CardNo;
        self.Processed = request.Processed;
        self.AllowMultipleUse = request.AllowMultipleUse;
        self.ReturnVehicleId = request.ReturnVehicleId;
        self.ReturnVehicleRegNo = request.ReturnVehicleRegNo;
        self.ReturnDate = request.ReturnDate;
        self.ExternalData = request.ExternalData;
        self.CompanyID = request.CompanyID;
        self.ProductUnitPrice = request.ProductUnitPrice;
        self.OrderNo = request.OrderNo;

        // Whitespace-only counts as missing here. A supplied number is rejected only when an order
        // with the same CompanyID already has it, so two companies can hold the same order number.
        if (string.IsNullOrWhiteSpace(self.OrderNo))
        {
            self.OrderNo = w8Ctx.Database.ExecuteScalar<string>("SELECT ISNULL(MAX(CAST([OrderNo]AS INT)), 0) + 1 FROM [ExternalOrders] WHERE ISNUMERIC([OrderNo]) = 1");
        }
        else
        {
            if (w8Ctx.ExternalOrders.Any(exOrder => exOrder.OrderNo == self.OrderNo && exOrder.CompanyID == self.CompanyID))
            {
                throw new InvalidInputException($"OrderNo {self.OrderNo} already exsists");
            }
        }

        if(request.ServiceProducts != null && request.ServiceProducts.Count > 0)
        {
            // A new list replaces any lines already on the entity, and each request item becomes a
            // new line without an Id.
            self.ProjectsTransportProducts = new List<ProjectsTransportProducts>();
            foreach(var ep in request.ServiceProducts)
            {
                self.ProjectsTransportProducts.Add(new()
                {
                    RecordCreated = (DateTime)request.RecordCreated,
                    RecordEdited = (DateTime)request.RecordCreated,
                    RecordDeleted = false,
                    ProductId = ep.ProductId,
                    UnitPrice = ep.ProductUnitPrice ?? GetProductUnitPrice(w8Ctx, ep.ProductId),
                    Amount = ep.Quantity ?? 1
                });
            }
        }

        return self;
    }

    /// <summary>
    /// Checks the JSON Patch document against the ExternalOrders type with EntityPatch and throws
    /// InvalidOperationException with its LastError when the document is rejected; only then are
    /// the operations applied directly to this entity. RecordEdited is not changed, and a patched
    /// id does not refresh the copied names or RefNo fields unless SetDefaultValues is called
    /// afterwards.
    /// </summary>
    public static void Patch(this ExternalOrders self, Microsoft.AspNetCore.JsonPatch.JsonPatchDocument patchDoc)
    {
        var patch = new EntityPatch();

        if (!patch.ValidatePatchDoc(typeof(ExternalOrders), patchDoc))
        {
            throw new InvalidOperationException(patch.LastError);
        }

        patchDoc.ApplyTo(self);
    }
    /// <summary>
    /// Soft delete: the row stays in the table and is only flagged, and a later UpdateAllFields
    /// clears the flag again.
    /// </summary>
    public static void Delete(this ExternalOrders self)
    {
        self.RecordDeleted = true;
        self.RecordEdited = DateTime.UtcNow;
    }

    /// <summary>
    /// Reads only the UnitPrice column. Single throws when no product, or more than one product,
    /// has the id.
    /// </summary>
    private static decimal GetProductUnitPrice(WeighingSystemContext w8Ctx, int productId)
    {
        return w8Ctx.Products.Where(product => product.Id == productId).Select(product => product.UnitPrice).Single();
    }
}
