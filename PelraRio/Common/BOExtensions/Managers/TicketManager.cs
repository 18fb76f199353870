/*
 * Loads, builds and edits one weighing order (a ticket with its order lines), checks its foreign
 * keys, and saves it through a shared WeighingSystemContext. Callers either Load an existing order
 * or call New, then apply changes with UpdateEntity, PatchEntity, DeleteEntity or
 * UpdateDeliveryStatus, and finish with Save. Save runs full or keys-only validation depending on
 * whether a patch document was applied, checks create or update permission, and writes twice:
 * first to get database ids, then to store recalculated prices and ticket media. Media uploads
 * from requests become Media and OrderLineMedia entities with generated file names, gated by the
 * MediaUploadEnabled flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using Microsoft.AspNetCore.JsonPatch;
using PelraRio.Common.Extensions;
using PelraRio.APIModels.Request;
using PelraRio.Common.Utilities;
using PelraRio.Common.BOExtensions.WeighingSystem;
using Microsoft.EntityFrameworkCore;
using PelraRio.Security.Authorization;
using PelraRio.Security;
using Newtonsoft.Json;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Common.Enums.Pricing;

namespace PelraRio.Common.BOExtensions.Managers
{
    /// <summary>
    /// Holds state between calls: the loaded or new Ticket, flags set by the edit methods and read
    /// by Save, and the pending ticket media. One instance is meant for one ticket and one context.
    /// </summary>
    public class TicketManager
    {
        /// <summary>
        /// Every query and both SaveChanges calls in Save go through this context, so entities
        /// found here stay tracked and their edits are written on save.
        /// </summary>
        private readonly WeighingSystemContext _ctx;
        /// <summary>
        /// Set by Load or New; every other public method dereferences it, so one of those must run
        /// first.
        /// </summary>
        public Orders Ticket { get; set; }
        /// <summary>
        /// Only Load sets this, to 500, and only when the context is null.
        /// </summary>
        public int? ErrorStatusCode { get; private set; }
        public string LastError { get; private set; }
        /// <summary>
        /// Starts false; both upload methods throw while it is false, and the order line paths skip
        /// media unless it is true.
        /// </summary>
        private bool MediaUploadEnabled = false;
        /// <summary>
        /// Set by UpdateDeliveryStatus when the status really changes; Save then stamps DeliveredBy
        /// from the authenticated account.
        /// </summary>
        private bool deliveryStatusUpdated = false;
        /// <summary>
        /// Only its Cdnurl is read, as the folder prefix of ticket media paths; when null the path
        /// starts with the backslash.
        /// </summary>
        private IW8Locations IW8Location;
        private string ContainerName;
        /// <summary>
        /// Set by PatchEntity so that Save validates keys only and leaves the copied names and
        /// addresses as they are.
        /// </summary>
        private bool PatchDocApplied = false;
        /// <summary>
        /// Created lazily by ValidateOrderline and the weight conversion methods and then reused
        /// for the life of this manager.
        /// </summary>
        private TelretiaConversions Conversion;

        /// <summary>
        /// Ticket media built by UpdateEntity; Save attaches it to the ticket id after the first
        /// SaveChanges and adds the new entries.
        /// </summary>
        private List<Media> NewMedia;

        public TicketManager(WeighingSystemContext ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// Load throws EntityNotFoundException when the order is missing; its false return for a
        /// null context is ignored here, leaving Ticket null.
        /// </summary>
        public TicketManager(int orderId, WeighingSystemContext ctx)
        {
            _ctx = ctx;
            Load(orderId);
        }

        /// <summary>
        /// Returns false in three cases, checked in order: a listed file extension, a MIME header
        /// containing application/x-msdownload, or decoded content that begins with the characters
        /// MZ. Example: "report.PHP" lowercases to extension "php" and is rejected before the
        /// content is looked at.
        /// </summary>
        private bool IsFileSafe(string fileName, string dataUrl)
        {
            // The extension is the text after the last dot; a name with no dot yields the whole
            // lowercased name.
            var fileExt = fileName.ToLower().Split('.').Last();

            var forbiddenFileTypes = new string[] { "php", "htm", "html", "asp", "dll", "html", "shtml", "dhtml", "js", "exe" };

            if (forbiddenFileTypes.Contains(fileExt)) return false;

            // Splits on commas, so for content without a comma the header and the payload are both
            // the whole string.
            var urlMimeType = dataUrl.Split(',').First();

            var dataUrlContent = dataUrl.Split(',').Last();

            if (urlMimeType.ToLower().Contains("application/x-msdownload")) return false;

            // Callers pass the content before the data URL header is stripped;
            // Convert.FromBase64String throws FormatException when the payload is not valid
            // Base64.
            var rawData = Convert.FromBase64String(dataUrlContent);
            var stringData = Encoding.UTF8.GetString(rawData);

            if (stringData.StartsWith("MZ")) return false;

            return true;
        }

        /// <summary>
        /// Null or empty counts as acceptable, so optional prefixes and extensions pass; otherwise
        /// any slash, backslash or character from Path.GetInvalidFileNameChars rejects the value.
        /// </summary>
        private static bool IsFileNamePart(string value)
        {
            return string.IsNullOrEmpty(value)
                || (value.IndexOfAny(new[] { '/', '\\' }) < 0
                    && value.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0);
        }


        /// <summary>
        /// For each key that is neither null nor zero, throws KeyNotFoundException if the row is
        /// missing. For client, haulier, vehicle and project it also copies names, reference
        /// numbers and addresses onto the ticket, so those copies are refreshed on every full
        /// validation.
        /// </summary>
        private void ValidateOrder()
        {
            // This block overwrites ClientGroupId with the client's group, so the group check that
            // follows validates the client's group rather than any value from the request.
            if (Ticket.ClientId is not (null or 0))
            {
                var client = _ctx.Clients.Find(Ticket.ClientId);
                if (client == null) throw new KeyNotFoundException($"ClientId {Ticket.ClientId} does not exist");
                Ticket.ClientRefNo = client.RefNo;
                Ticket.ClientName = client.Name;
                Ticket.ClientAddress1 = client.Address1;
                Ticket.ClientAddress2 = client.Address2;
                Ticket.ClientGroup = client.ClientGroup;
                Ticket.ClientGroupId = client.ClientGroupId;
            }

            if (Ticket.ClientGroupId is not (null or 0) && !_ctx.ClientGroups.Any(opt => opt.Id == Ticket.ClientGroupId))
                throw new KeyNotFoundException($"ClientGroupId {Ticket.ClientGroupId} does not exist");

            if (Ticket.ZoneId is not (null or 0) && !_ctx.TransportZones.Any(opt => opt.Id == Ticket.ZoneId))
                throw new KeyNotFoundException($"ZoneId {Ticket.ZoneId} does not exist");

            if (Ticket.SupplierId is not (null or 0) && _ctx.Clients.SingleOrDefault(opt => opt.Id == Ticket.SupplierId) == null)
                throw new KeyNotFoundException($"SupplierId {Ticket.SupplierId} does not exist");

            if (Ticket.SupplierProjectId is not (null or 0) && !_ctx.Projects.Any(opt => opt.Id == Ticket.SupplierProjectId))
                throw new KeyNotFoundException($"SupplierProjectId {Ticket.SupplierProjectId} does not exist");

            if (Ticket.HaulierId is not (null or 0))
            {
                var hauler = _ctx.Clients.Find(Ticket.HaulierId);
                if (hauler == null) throw new KeyNotFoundException($"HaulierId {Ticket.HaulierId} does not exist");
                Ticket.HaulerName = hauler.Name;
                Ticket.HaulerAddress1 = hauler.Address1;
                Ticket.HaulerAddress2 = hauler.Address2;
            }

            if (Ticket.VehicleId is not (null or 0))
            {
                // Owner is included so the driver name can be taken from the vehicle owner; a
                // vehicle without an owner sets VehicleDriver to null.
                var vehicle = _ctx.Vehicles.Include(opt => opt.Owner).SingleOrDefault(v => v.Id == Ticket.VehicleId);
                if (vehicle == null) throw new KeyNotFoundException($"VehicleId {Ticket.VehicleId} does not exist");
                Ticket.VehicleRefNo = vehicle.RefNo;
                Ticket.VehicleRegNo = vehicle.RegNo;
                Ticket.VehicleDriver = vehicle.Owner?.Name;
            }

            if (Ticket.ProjectId is not (null or 0))
            {
                var project = _ctx.Projects.Find(Ticket.ProjectId);
                if (project == null) throw new KeyNotFoundException($"ProjectId {Ticket.ProjectId} does not exist");
                Ticket.ProjectRefNo = project.RefNo;
                Ticket.ProjectName = project.Name;
                Ticket.ProjectAddress1 = project.Address1;
                Ticket.ProjectAddress2 = project.Address2;
                Ticket.ProjectTypeId = project.ProjectTypeId;
            }

            if (Ticket.VehicleId is not (null or 0))
            {
                var vehicle = _ctx.Vehicles.Include(opt => opt.Owner).SingleOrDefault(v => v.Id == Ticket.VehicleId);
                Ticket.VehicleRefNo = vehicle.RefNo;
                Ticket.VehicleRegNo = vehicle.RegNo;
                Ticket.VehicleDriver = vehicle.Owner?.Name;
            }

            if (Ticket.ExternalOrderId is not (null or 0) && !_ctx.ExternalOrders.Any(opt => opt.Id == Ticket.ExternalOrderId))
                throw new KeyNotFoundException($"ExtnerlOrderId {Ticket.ExternalOrderId} does not exist");

            if (Ticket.UserId is not (null or 0) && !_ctx.Users.Any(opt => opt.Id == Ticket.UserId))
                throw new KeyNotFoundException($"UserId {Ticket.UserId} does not exist");

            // Checks only that the linked order exists; it does not load it or compare it with
            // this ticket.
            if (Ticket.LinkedOrderId is not (null or 0))
            {
                if (!_ctx.Orders.Any(opt => opt.Id == Ticket.LinkedOrderId))
                    throw new KeyNotFoundException($"LinkedOrderId (this.Ticket.Id) {Ticket.LinkedOrderId} does not exist");
            }

            if (Ticket.TrailerId is not (null or 0) && !_ctx.Vehicles.Any(opt => opt.Id == Ticket.TrailerId))
                throw new KeyNotFoundException($"TrailerId {Ticket.TrailerId} does not exist");

            if (Ticket.StorageId is not (null or 0) && !_ctx.Storages.Any(opt => opt.Id == Ticket.StorageId))
                throw new KeyNotFoundException($"StorageId {Ticket.StorageId} does not exist");

            // Loads the route with each detail's client and postcode so a readable route text can
            // be stored on the ticket.
            if (Ticket.TransportRouteId is not (null or 0))
            {
                var transportRoute = _ctx.TransportRoutes
                    .Include(opt => opt.TransportRouteDetails)
                    .ThenInclude(opt => opt.Client)
                    .ThenInclude(opt => opt.PostCode)
                    .Where(opt => opt.Id == Ticket.TransportRouteId)
                    .FirstOrDefault();

                if (transportRoute == null) throw new KeyNotFoundException($"TransportRouteId {Ticket.TransportRouteId} does not exist");

                // A route with no details leaves TransportRouteTxt as it was.
                if (transportRoute.TransportRouteDetails.Count > 0)
                {
                    var routeTxtBuilder = new StringBuilder();

                    transportRoute.TransportRouteDetails.ToList().ForEach(routeDetail =>
                    {
                        // One CRLF-terminated line per stop in the order the collection yields
                        // them, e.g. a detail with RouteOrder 2 gives "2 - name (postcode /
                        // address1)"; missing client data leaves empty spots.
                        routeTxtBuilder.Append($"{routeDetail.RouteOrder} - {routeDetail.Client?.Name} ({routeDetail.Client?.PostCode?.PostCode} / {routeDetail.Client?.Address1})\r\n");
                    });

                    Ticket.TransportRouteTxt = routeTxtBuilder.ToString();
                }
            }

            if (Ticket.TareCleanUserId is not (null or 0) && !_ctx.Users.Any(opt => opt.Id == Ticket.TareCleanUserId))
                throw new KeyNotFoundException($"TareCleanUserId (UserId) {Ticket.TareCleanUserId} does not exist");

            if (Ticket.GrossSupplierUserId is not (null or 0) && !_ctx.Users.Any(opt => opt.Id == Ticket.GrossSupplierUserId))
                throw new KeyNotFoundException($"GrossSupplierUserId (User.Id) {Ticket.GrossSupplierUserId} does not exist");

            if (Ticket.FinishedById is not (null or 0) && !_ctx.Users.Any(opt => opt.Id == Ticket.FinishedById))
                throw new KeyNotFoundException($"FinishedById (User.Id) {Ticket.FinishedById} does not exist");

            if (Ticket.UnFinishedById is not (null or 0) && !_ctx.Users.Any(opt => opt.Id == Ticket.UnFinishedById))
                throw new KeyNotFoundException($"UnFinishedById (User.Id) {Ticket.UnFinishedById} does not exist");

            if (Ticket.CurrentlyOpenedById is not (null or 0) && !_ctx.Users.Any(opt => opt.Id == Ticket.CurrentlyOpenedById))
                throw new KeyNotFoundException($"CurrentlyOpenedById (User.Id) {Ticket.CurrentlyOpenedById} does not exist");

            if (Ticket.CashDrawerId is not (null or 0) && !_ctx.CashDrawer.Any(opt => opt.Id == Ticket.CashDrawerId))
                throw new KeyNotFoundException($"CashDrawerId {Ticket.CashDrawerId} does not exist");

            if (Ticket.ProductLimitId is not (null or 0) && !_ctx.ProductLimits.Any(opt => opt.Id == Ticket.ProductLimitId))
                throw new KeyNotFoundException($"ProductLimitId {Ticket.ProductLimitId} does not exist");

            if (Ticket.SupplierDriversLicenseId is not (null or 0) && !_ctx.DriversLicenses.Any(opt => opt.Id == Ticket.SupplierDriversLicenseId))
                throw new KeyNotFoundException($"SupplierDriversLicenseId {Ticket.SupplierDriversLicenseId}");
        }

        //Same validation routine; however, as we do not need to load entities from the DB for
        //for the sake of ExpandedFields Validation does not need to INCLUDE any references
        //when not being used.
        private void ValidateOrderKeysOnly()
        {
            // Existence checks only, with Any queries and no copying, so denormalized names and
            // addresses on the ticket are left untouched; Save uses this after a patch document.
            // Null and zero both mean "not set", as in ValidateOrder.
            if (Ticket.ClientId is not (null or 0) && !_ctx.Clients.Any(client => client.Id == Ticket.ClientId))
                throw new KeyNotFoundException($"ClientId {Ticket.ClientId} does not exist");

            if (Ticket.ClientGroupId is not (null or 0) && !_ctx.ClientGroups.Any(opt => opt.Id == Ticket.ClientGroupId))
                throw new KeyNotFoundException($"ClientGroupId {Ticket.ClientGroupId} does not exist");

            if (Ticket.ZoneId is not (null or 0) && !_ctx.TransportZones.Any(opt => opt.Id == Ticket.ZoneId))
                throw new KeyNotFoundException($"ZoneId {Ticket.ZoneId} does not exist");

            if (Ticket.SupplierId is not (null or 0) && !_ctx.Clients.Any(client => client.Id == Ticket.SupplierId))
                throw new KeyNotFoundException($"SupplierId {Ticket.SupplierId} does not exist");

            if (Ticket.SupplierProjectId is not (null or 0) && !_ctx.Projects.Any(opt => opt.Id == Ticket.SupplierProjectId))
                throw new KeyNotFoundException($"SupplierProjectId {Ticket.SupplierProjectId} does not exist");

            if (Ticket.HaulierId is not (null or 0) && !_ctx.Clients.Any(client => client.Id == Ticket.HaulierId))
                throw new KeyNotFoundException($"HaulierId {Ticket.HaulierId} does not exist");

            if (Ticket.VehicleId is not (null or 0) && !_ctx.Vehicles.Any(v => v.Id == Ticket.VehicleId))
                throw new KeyNotFoundException($"VehicleId {Ticket.VehicleId} does not exist");

            if (Ticket.ProjectId is not (null or 0) && !_ctx.Projects.Any(project => project.Id == Ticket.ProjectId))
                throw new KeyNotFoundException($"ProjectId {Ticket.ProjectId} does not exist");

            if (Ticket.VehicleId is not (null or 0) && !_ctx.Vehicles.Any(v => v.Id == Ticket.VehicleId))
                throw new KeyNotFoundException($"VehicleId {Ticket.VehicleId} does not exist");

            if (Ticket.ExternalOrderId is not (null or 0) && !_ctx.ExternalOrders.Any(opt => opt.Id == Ticket.ExternalOrderId))
                throw new KeyNotFoundException($"ExtnerlOrderId {Ticket.ExternalOrderId} does not exist");

            if (Ticket.UserId is not (null or 0) && !_ctx.Users.Any(opt => opt.Id == Ticket.UserId))
                throw new KeyNotFoundException($"UserId {Ticket.UserId} does not exist");

            if (Ticket.LinkedOrderId is not (null or 0) && !_ctx.Orders.Any(opt => opt.Id == Ticket.LinkedOrderId))
                throw new KeyNotFoundException($"LinkedOrderId (this.Ticket.Id) {Ticket.LinkedOrderId} does not exist");

            if (Ticket.TrailerId is not (null or 0) && !_ctx.Vehicles.Any(opt => opt.Id == Ticket.TrailerId))
                throw new KeyNotFoundException($"TrailerId {Ticket.TrailerId} does not exist");

            if (Ticket.StorageId is not (null or 0) && !_ctx.Storages.Any(opt => opt.Id == Ticket.StorageId))
                throw new KeyNotFoundException($"StorageId {Ticket.StorageId} does not exist");

            if (Ticket.TransportRouteId is not (null or 0) && !_ctx.TransportRoutes.Any(route => route.Id == Ticket.TransportRouteId))
                throw new KeyNotFoundException($"TransportRouteId {Ticket.TransportRouteId} does not exist");

            if (Ticket.TareCleanUserId is not (null or 0) && !_ctx.Users.Any(opt => opt.Id == Ticket.TareCleanUserId))
                throw new KeyNotFoundException($"TareCleanUserId (UserId) {Ticket.TareCleanUserId} does not exist");

            if (Ticket.GrossSupplierUserId is not (null or 0) && !_ctx.Users.Any(opt => opt.Id == Ticket.GrossSupplierUserId))
                throw new KeyNotFoundException($"GrossSupplierUserId (User.Id) {Ticket.GrossSupplierUserId} does not exist");

            if (Ticket.FinishedById is not (null or 0) && !_ctx.Users.Any(opt => opt.Id == Ticket.FinishedById))
                throw new KeyNotFoundException($"FinishedById (User.Id) {Ticket.FinishedById} does not exist");

            if (Ticket.UnFinishedById is not (null or 0) && !_ctx.Users.Any(opt => opt.Id == Ticket.UnFinishedById))
                throw new KeyNotFoundException($"UnFinishedById (User.Id) {Ticket.UnFinishedById} does not exist");

            if (Ticket.CurrentlyOpenedById is not (null or 0) && !_ctx.Users.Any(opt => opt.Id == Ticket.CurrentlyOpenedById))
                throw new KeyNotFoundException($"CurrentlyOpenedById (User.Id) {Ticket.CurrentlyOpenedById} does not exist");

            if (Ticket.CashDrawerId is not (null or 0) && !_ctx.CashDrawer.Any(opt => opt.Id == Ticket.CashDrawerId))
                throw new KeyNotFoundException($"CashDrawerId {Ticket.CashDrawerId} does not exist");

            if (Ticket.ProductLimitId is not (null or 0) && !_ctx.ProductLimits.Any(opt => opt.Id == Ticket.ProductLimitId))
                throw new KeyNotFoundException($"ProductLimitId {Ticket.ProductLimitId} does not exist");

            if (Ticket.SupplierDriversLicenseId is not (null or 0) && !_ctx.DriversLicenses.Any(opt => opt.Id == Ticket.SupplierDriversLicenseId))
                throw new KeyNotFoundException($"SupplierDriversLicenseId {Ticket.SupplierDriversLicenseId}");
        }


        /// <summary>
        /// Checks each foreign key on the line, fills product and customer details, and defaults
        /// the weighing times; it mutates and returns the same instance and throws on the first
        /// failure.
        /// </summary>
        private OrderLines ValidateOrderline(OrderLines ol)
        {
            if (ol == null) throw new NullReferenceException("Orderline Is null");

            // A request UnitId is only checked for existence here, since the product block below
            // replaces it with the product's unit.
            if (ol.UnitId.HasValue)
            {
                if (!_ctx.Units.Any(opt => opt.Id == ol.UnitId))
                    throw new KeyNotFoundException($"UnitId {ol.UnitId} does not exist");
            }
            else
                ol.UnitId = 8; //Kg

            // ProductId is required; a line without it throws InvalidOperationException.
            if (ol.ProductId.HasValue)
            {
                var product = _ctx.Products.FirstOrDefault(opt => opt.Id == ol.ProductId);
                if (product == null) throw new KeyNotFoundException($"ProductId {ol.ProductId} does not exist");

                ol.ProductName = product.Name;
                ol.ProductCategory = product.Category;
                ol.ProductRefNo = product.RefNo;
                ol.Vatpercent = product.Vatpercent;
                ol.CalcFormula = product.CalcFormulaId;
                ol.UnitId = product.UnitId;
                // A price given on the line is kept; otherwise the product price is used,
                // converted to the default measuring unit when the product's unit is a mass unit.
                if (!ol.ProductUnitPrice.HasValue)
                {
                    if (Conversion == null) Conversion = new TelretiaConversions(_ctx);
                    var unit = _ctx.Units.Find(product.UnitId);
                    if (unit.Category == (int)UnitCategory.Mass)
                        ol.ProductUnitPrice = Conversion.PriceToDefaultMU(product.UnitPrice, _ctx.Units.Find(product.UnitId));
                    else
                    {
                        // For non-mass units the price stays in the product's own unit and UnitId
                        // is set to that unit.
                        ol.ProductUnitPrice = product.UnitPrice;
                        ol.UnitId = unit.Id;
                    }
                }
            }
            else
                throw new InvalidOperationException($"OrderLine.ProductId is a required field");

            if (ol.CustomerId.HasValue)
            {
                // Projects only Id and Name, so just the customer name is read without loading a
                // full tracked client.
                var client = _ctx.Clients
                     .Where(opt => opt.Id == ol.CustomerId.Value)
                     .Select(opt => new Clients { Id = opt.Id, Name = opt.Name })
                     .FirstOrDefault();
                if (client == null) throw new KeyNotFoundException($"CustomerId (ClientId) {ol.CustomerId} does not exist");
                ol.CustomerName = client.Name;
            }

            if (ol.S1UserId.HasValue)
            {
                if (!_ctx.Users.Any(opt => opt.Id == ol.S1UserId))
                    throw new KeyNotFoundException($"S1UserId {ol.S1UserId} does not exist");
            }

            if (ol.S2UserId.HasValue)
            {
                if (!_ctx.Users.Any(opt => opt.Id == ol.S2UserId))
                    throw new KeyNotFoundException($"S2UserId {ol.S2UserId} does not exist");
            }


            if (ol.VinId.HasValue)
            {
                if (!_ctx.Vindata.Any(opt => opt.Id == ol.VinId))
                    throw new KeyNotFoundException($"VinId {ol.VinId} does not exist");
            }

            if (ol.StorageId.HasValue)
            {
                if (!_ctx.Storages.Any(opt => opt.Id == ol.StorageId))
                    throw new KeyNotFoundException($"StorageId {ol.StorageId} does not exist");
            }

            if (ol.ChosenUnitId.HasValue)
            {
                if (!_ctx.Units.Any(opt => opt.Id == ol.ChosenUnitId))
                    throw new KeyNotFoundException($"ChoosenUnitId {ol.ChosenUnitId} does not exist");
            }

            // A weight with no timestamp gets the current UTC time; an existing timestamp is kept.
            if (ol.S1Weight.HasValue)
            {
                if (!ol.S1DateTime.HasValue)
                    ol.S1DateTime = System.DateTime.UtcNow;
            }

            if (ol.S2Weight.HasValue)
            {
                if (!ol.S2DateTime.HasValue)
                    ol.S2DateTime = System.DateTime.UtcNow;
            }

            return ol;
        }

        /// <summary>
        /// Reads the MIME type from a "data:&lt;type&gt;;base64,&lt;data&gt;" string and maps it to
        /// a file extension.
        /// </summary>
        private string GetExtensionFromDataUrl(string dataUrl)
        {
            // The type group allows only word characters and slashes; when the type is absent or
            // has other characters the match fails, the group is empty, and the method returns a
            // bare ".".
            var match = Regex.Match(dataUrl, @"^data:((?<type>[\w\/]+))?;base64,(?<data>.+)$");

            var groups = match.Groups;

            var mimeType = groups["type"].ToString();

            switch (mimeType.ToUpper())
            {
                case "IMAGE/JPEG":
                    return ".jpeg";
                case "TEXT/PLAIN":
                    return ".txt";
                case "TEXT/HTML":
                    return ".html";
                case "IMAGE/PNG":
                    return ".png";
                default:
                    // Other types use the part after the last slash, e.g. "application/pdf" gives
                    // ".pdf".
                    return "." + mimeType.ToString().Split("/").Last();
            }
        }

        /// <summary>
        /// Builds one Media entity per request entry, either updating an existing row or creating a
        /// new one. The entries are returned, not added to the context; UpdateEntity stores them in
        /// NewMedia and Save attaches them.
        /// </summary>
        public List<Media> UploadTicketMediaRequests(ModifyTicketRequest orderRequest)
        {
            if (!MediaUploadEnabled)
                throw new InvalidOperationException("Media upload is not enabled.");

            var returnList = new List<Media>();

            foreach (var mediaRequest in orderRequest.Media)
            {
                Media media = null;
                // An existing entry must already relate to this ticket when the ticket has an id;
                // for a new ticket with id 0 the ownership check is skipped.
                if (mediaRequest.OrderMediaId.HasValue)
                {
                    media = _ctx.Media.Find(mediaRequest.OrderMediaId.Value);
                    if (media == null) throw new KeyNotFoundException($"Unable to locate media entry with the ID of {mediaRequest.OrderMediaId}");
                    if (this.Ticket?.Id > 0)
                        if (media.RelateId != this.Ticket.Id.ToString())
                            throw new InvalidOperationException($"OrderMediaId {mediaRequest.OrderMediaId} is not associated with ticket id {this.Ticket.Id}");
                }
                else
                    media = new Media();

                var fileNameBldr = new StringBuilder();
                // Existing entries keep their current file name, taken from the last segment of
                // the stored path split on either slash.
                if (mediaRequest.OrderMediaId.HasValue)
                {
                    fileNameBldr.Append(media.Path.Split('/', '\\').Last());
                }
                else
                {
                    // Checked before the values go into the file name so neither can add a folder
                    // to the path.
                    if (!IsFileNamePart(mediaRequest.FileNamePrefix) || !IsFileNamePart(mediaRequest.FileExtension))
                        throw new InvalidOperationException("FileNamePrefix and FileExtension must not contain path or invalid file name characters");
                    // New file names are prefix (default "SD_"), a 17-digit UTC timestamp and an
                    // extension, e.g. "SD_" + 17 digits + ".png".
                    fileNameBldr.Append($"{(!string.IsNullOrEmpty(mediaRequest.FileNamePrefix) ? mediaRequest.FileNamePrefix : "SD_" )}");
                    fileNameBldr.Append(DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
                    // An explicit extension wins and gets a leading dot if missing; otherwise a
                    // data URL supplies one, and with neither the request fails.
                    if (!string.IsNullOrEmpty(mediaRequest.FileExtension))
                        fileNameBldr.Append(mediaRequest.FileExtension.StartsWith(".") ? mediaRequest.FileExtension : "." + mediaRequest.FileExtension);
                    else if (mediaRequest.IsDataUrl)
                        fileNameBldr.Append(GetExtensionFromDataUrl(mediaRequest.MediaContent));
                    else throw new InvalidOperationException("Please specify a file extension or a data url for all files");
                }

                var fileName = fileNameBldr.ToString();

                // Runs on the complete content, before the header is removed, so the MIME check
                // can see the data URL header.
                if (!IsFileSafe(fileName, mediaRequest.MediaContent)) throw new NotSupportedException($"File {fileName} has been rejected as it was determined to be unsafe. Please remove this media from the request and try again");

                // Removes the header and its comma from the request content, e.g.
                // "data:image/png;base64,AAAA" has a 21-character header, so Substring(22) leaves
                // "AAAA".
                if (mediaRequest.IsDataUrl)
                {
                    var mimeTypeLength = mediaRequest.MediaContent.Split(",").First().Length;
                    mediaRequest.MediaContent = mediaRequest.MediaContent.Substring(mimeTypeLength + 1);
                }

                media.RecordEdited = DateTime.UtcNow;
                media.DeviceName = "API Submission";
                media.DeviceType = "File";
                // The path joins the location's Cdnurl and the file name with a backslash; Media1
                // keeps the bare name.
                media.Path = IW8Location?.Cdnurl + "\\" + fileName;
                media.Media1 = fileName;

                // Defaults are set only on new entries; RelateId may stay empty for a ticket
                // without an id until Save fills it.
                if (media.Id == 0)
                {
                    media.RecordCreated = DateTime.UtcNow;
                    media.RecordDeleted = false;
                    media.RelateType = "Weighing";
                    media.Data1 = "No Data";
                    media.ScanType = "Document";
                    if (this.Ticket?.Id > 0)
                        media.RelateId = this.Ticket.Id.ToString();
                }

                returnList.Add(media);
            }

            return returnList;

        }

        /// <summary>
        /// Builds OrderLineMedia entries for one order line request; new entries are returned
        /// unattached, existing ones are tracked rows updated in place.
        /// </summary>
        public List<OrderLineMedia> UploadOrderLineMediaRequests(List<ModifyOrderLineMediaRequest> olMediaRequests)
        {
            if (!MediaUploadEnabled) throw new InvalidOperationException("Media upload is not enabled");

            var returnList = new List<OrderLineMedia>();

            foreach (var mediaRequest in olMediaRequests)
            {
                OrderLineMedia olMedia = null;
                // An existing entry is accepted only when the ticket is loaded and the entry's
                // order line belongs to it.
                if (mediaRequest.OrderLineMediaId.HasValue)
                {
                    olMedia = _ctx.OrderLineMedia.Find(mediaRequest.OrderLineMediaId);
                    if (olMedia == null) throw new KeyNotFoundException($"Unable to locate OrderLineMedia entry with ID of {mediaRequest.OrderLineMediaId}");
                    if (this.Ticket == null || this.Ticket?.Id == 0) throw new InvalidOperationException($"TicketEntityManager: Internal Error -> Ticket must be initialized and loaded before uploading OrderLineMedia");
                    else if (_ctx.OrderLines
                        .Where(orderLine => orderLine.Id == olMedia.OrderLineId)
                        .Select(orderLine => orderLine.OrderId)
                        .FirstOrDefault() != this.Ticket.Id) throw new InvalidOperationException($"OrderLineMedia Id {mediaRequest.OrderLineMediaId} is not assocaited with ticket {this.Ticket.Id}");
                }

                // Unlike ticket media, existing entries also get a newly built file name, so these
                // checks apply to every entry.
                if (!IsFileNamePart(mediaRequest.FileNamePrefix) || !IsFileNamePart(mediaRequest.FileExtension))
                    throw new InvalidOperationException("FileNamePrefix and FileExtension must not contain path or invalid file name characters");

                // Without a prefix the name starts with the ticket's running number and " - ",
                // e.g. running number 42 gives "42 - "; with no ticket it starts with " - ".
                var fileNameBldr = new StringBuilder(mediaRequest.FileNamePrefix
                                                        ?? this.Ticket?.DepRunningNo + " - ");
                // Four fraction digits give an 18-digit timestamp; the trailing "_1" is copied as
                // literal text.
                fileNameBldr.Append(DateTime.UtcNow.ToString("yyyyMMddHHmmssffff_1"));

                // With no extension given, the extension always comes from the content as a data
                // URL.
                if (!string.IsNullOrEmpty(mediaRequest.FileExtension))
                    fileNameBldr.Append(mediaRequest.FileExtension.StartsWith(".") ? mediaRequest.FileExtension : "." + mediaRequest.FileExtension);
                else fileNameBldr.Append(GetExtensionFromDataUrl(mediaRequest.MediaContent));

                var fileName = fileNameBldr.ToString();

                if (!IsFileSafe(fileName, mediaRequest.MediaContent)) throw new NotSupportedException($"File {fileName} has been rejected as it was determined to be unsafe. Please remove this media from the request and try again");

                // If there is no comma, IndexOf returns -1, the offset is 0 and the content is
                // kept whole; the header is stripped here whether or not the request is a data
                // URL.
                var mimeTypeLength = mediaRequest.MediaContent.IndexOf(",") + 1; //text/plain;base64,
                mediaRequest.MediaContent = mediaRequest.MediaContent.Substring(mimeTypeLength);

                // New entries get their timestamps and source fields here; an existing entry
                // receives the same source fields and the new file name.
                if (olMedia == null)
                {
                    returnList.Add(new OrderLineMedia
                    {
                        RecordCreated = DateTime.UtcNow,
                        RecordEdited = DateTime.UtcNow,
                        RecordDeleted = false,
                        MediaPath = fileName,
                        MediaDate = DateTime.UtcNow,
                        ScaleName = "N/A" + "|" + "API Submission",
                        HostName = "API Submission",
                    });
                }
                else
                {
                    olMedia.RecordEdited = DateTime.UtcNow;
                    olMedia.RecordDeleted = false;
                    olMedia.MediaPath = fileName;
                    olMedia.MediaDate = DateTime.UtcNow;
                    olMedia.ScaleName = "N/A" + "|" + "API Submission";
                    olMedia.HostName = "API Submission";
                    returnList.Add(olMedia);
                }
            }

            return returnList;
        }

        /// <summary>
        /// Full validation: the order first, so its copied fields are set, then each order line.
        /// </summary>
        private void Validate()
        {
            ValidateOrder();
            if (this.Ticket.OrderLines != null)
            {
                foreach (var ol in this.Ticket.OrderLines)
                {
                    ValidateOrderline(ol);
                }
            }
        }

        /// <summary>
        /// Converts S1 and S2 weights in place from the line's unit to the default measuring unit.
        /// Each call converts again, so calling it twice applies the conversion twice.
        /// </summary>
        public void ConvertWeightToDbMu(OrderLines ol)
        {
            if (ol == null) throw new NullReferenceException("OrderlineDbConversion - OrderLine is null");
            if (Conversion == null) Conversion = new TelretiaConversions(_ctx);

            // Unit lookup falls back from the loaded navigation, to the line's UnitId, to unit 8;
            // the queries are not tracked, so the unit entities are not written on save.
            var unit = ol.Unit ?? _ctx.Units.AsNoTracking().FirstOrDefault(opt => opt.Id == ol.UnitId)
                    ?? _ctx.Units.AsNoTracking().FirstOrDefault(opt => opt.Id == 8); //Kg

            if (ol.S1Weight.HasValue) ol.S1Weight = Conversion.WeightToDefaultMU(ol.S1Weight.Value, unit);
            if (ol.S2Weight.HasValue) ol.S2Weight = Conversion.WeightToDefaultMU(ol.S2Weight.Value, unit);
        }

        /// <summary>
        /// The inverse of ConvertWeightToDbMu, using the same unit fallback; weights without a
        /// value are left null.
        /// </summary>
        public void ConvertWeightFromDbMu(OrderLines ol)
        {
            if (ol == null) throw new NullReferenceException("OrderlineDbConversion - OrderLine is null");
            if (Conversion == null) Conversion = new TelretiaConversions(_ctx);

            var unit = ol.Unit ?? _ctx.Units.AsNoTracking().FirstOrDefault(opt => opt.Id == ol.UnitId)
                    ?? _ctx.Units.AsNoTracking().FirstOrDefault(opt => opt.Id == 8); //Kg

            if (ol.S1Weight.HasValue) ol.S1Weight = Conversion.WeightFromDefaultMU(ol.S1Weight.Value, unit);
            if (ol.S2Weight.HasValue) ol.S2Weight = Conversion.WeightFromDefaultMU(ol.S2Weight.Value, unit);
        }

        /// <summary>
        /// Replaces Ticket with the order and its lines, so changes made earlier on this manager to
        /// another ticket are dropped from Ticket.
        /// </summary>
        public bool Load(int orderId)
        {
            // A null context is reported through ErrorStatusCode and LastError instead of an
            // exception.
            if (_ctx == null) { ErrorStatusCode = 500; LastError = "WeighingSystemContext is null"; return false; }
            this.Ticket = _ctx.Orders.Include(opt => opt.OrderLines).FirstOrDefault(opt => opt.Id == orderId);
            // A missing order throws rather than returning false.
            if (this.Ticket == null) throw new EntityNotFoundException($"Unable to locate order by id {orderId}");
            return true;
        }

        /// <summary>
        /// Starts a new ticket from a request: fills defaults on the request itself, takes the next
        /// department running number, copies the request onto a fresh Orders and adds any order
        /// lines.
        /// </summary>
        public void New(ModifyTicketRequest orderRequest)
        {
            this.Ticket = new Orders();
            orderRequest.RecordCreated ??= DateTime.UtcNow;
            orderRequest.PaymentACH ??= false;
            orderRequest.AmountPaidACH ??= 0.0m;
            orderRequest.RecordEdited = orderRequest.RecordCreated;
            // A ticket created already finished gets a finish time unless one was supplied.
            if (orderRequest.Status == (int)OrderStatuses.FINISHED) orderRequest.FinishedDateTime ??= DateTime.UtcNow;
            // When a vehicle id is given the registration number is cleared, so
            // SetVehicleFromRegNo below is skipped and the id wins.
            if (orderRequest.VehicleId.HasValue) orderRequest.VehicleRegNo = null;
            var department = _ctx.Departments.Find(orderRequest.DepartmentId);
            if (department == null) throw new KeyNotFoundException($"Department Id {orderRequest.DepartmentId} does not exist");
            // Increments the tracked department row and gives the ticket the same number, e.g.
            // LastRunningNo 41 becomes 42 for both; the department update is written by the next
            // SaveChanges.
            orderRequest.DepRunningNo = department.LastRunningNo = department.LastRunningNo + 1;
            this.Ticket = EntityPatch.CopyLikeFields<Orders>(this.Ticket, orderRequest);

            if (!string.IsNullOrEmpty(orderRequest.VehicleRegNo))
                this.Ticket.SetVehicleFromRegNo(orderRequest.VehicleRegNo, _ctx);

            if (orderRequest.OrderLines != null && orderRequest.OrderLines.Count > 0)
            {
                // CreateOrderLine adds to Ticket.OrderLines, so the list must exist before the
                // loop.
                this.Ticket.OrderLines = new List<OrderLines>();
                foreach (var orderLine in orderRequest.OrderLines)
                {
                    CreateOrderLine(orderLine);
                }
            }
        }

        /// <summary>
        /// Creates a line from the request, attaches uploaded media when uploads are enabled, and
        /// adds it to Ticket.OrderLines, which must not be null.
        /// </summary>
        public OrderLines CreateOrderLine(ModifyOrderLineRequest orderlineRequest)
        {
            orderlineRequest.RecordCreated ??= DateTime.UtcNow;
            orderlineRequest.RecordEdited ??= DateTime.UtcNow;
            var order = new OrderLines();

            // Request timestamps set above travel with the copy, so a missing RecordCreated or
            // RecordEdited becomes the current UTC time.
            EntityPatch.CopyLikeFields<OrderLines>(order, orderlineRequest);

            if (this.MediaUploadEnabled && orderlineRequest.Media?.Count() > 0)
            {
                order.OrderLineMedia = this.UploadOrderLineMediaRequests(orderlineRequest.Media);
            }

            this.Ticket.OrderLines.Add(order);

            return order;
        }

        /// <summary>
        /// Reads OrderLineId.Value, so a request without an id throws InvalidOperationException;
        /// only lines already on Ticket.OrderLines can be matched.
        /// </summary>
        public OrderLines ReplaceOrderLine(ModifyOrderLineRequest orderLineRequest)
        {
            orderLineRequest.RecordCreated ??= DateTime.UtcNow;
            orderLineRequest.RecordEdited ??= DateTime.UtcNow;

            OrderLines order = this.Ticket.OrderLines.FirstOrDefault(ol => ol.Id == orderLineRequest.OrderLineId.Value);
            if (order == null) throw new EntityNotFoundException($"OrderLine {orderLineRequest.OrderLineId} either does not exist or does not belong to specified ticket");

            EntityPatch.CopyLikeFields<OrderLines>(order, orderLineRequest);

            if (this.MediaUploadEnabled && orderLineRequest.Media?.Count() > 0)
            {
                // The line's media collection is replaced by the uploaded entries, whereas
                // UpdateEntity appends to it.
                order.OrderLineMedia = this.UploadOrderLineMediaRequests(orderLineRequest.Media);
            }

            this.Ticket.OrderLines.Add(order);

            return order;
        }

        /// <summary>
        /// Applies a full request to the loaded ticket, keeping its creation time and running
        /// number, then uploads ticket media and updates or adds order lines.
        /// </summary>
        public void UpdateEntity(ModifyTicketRequest orderRequest)
        {
            //Set Edited Date
            orderRequest.RecordCreated ??= this.Ticket.RecordCreated;
            // DepRunningNo is forced to the stored value so the copy below cannot change it;
            // RecordCreated is kept unless the request supplies one.
            orderRequest.RecordEdited ??= DateTime.UtcNow;
            orderRequest.DepRunningNo = this.Ticket.DepRunningNo;
            orderRequest.PaymentACH ??= false;
            orderRequest.Dfd ??= false;
            orderRequest.RecordDeleted ??= false;
            orderRequest.IncludeTransport ??= false;

            // As in New, a vehicle id takes precedence over a registration number.
            if (orderRequest.VehicleId.HasValue) orderRequest.VehicleRegNo = null;

            // The finish time is stamped only on the change into FINISHED, so resaving a finished
            // ticket keeps its time.
            if (orderRequest.Status == (int)OrderStatuses.FINISHED && this.Ticket.Status != (int)OrderStatuses.FINISHED)
            {
                orderRequest.FinishedDateTime ??= DateTime.UtcNow;
            }

            Ticket = EntityPatch.CopyLikeFields<Orders>(Ticket, orderRequest);

            if (!string.IsNullOrEmpty(orderRequest.VehicleRegNo))
                this.Ticket.SetVehicleFromRegNo(orderRequest.VehicleRegNo, _ctx);

            // Media is held in NewMedia and only attached to the ticket by Save.
            if (orderRequest.Media != null && orderRequest.Media.Count > 0)
            {
                this.NewMedia = UploadTicketMediaRequests(orderRequest);
            }


            if (orderRequest.OrderLines != null && orderRequest.OrderLines.Count > 0)
            {
                if (this.Ticket.OrderLines == null) this.Ticket.OrderLines = new List<OrderLines>();

                foreach (var olRequest in orderRequest.OrderLines)
                {
                    // Lines with an id must already belong to this ticket, otherwise
                    // KeyNotFoundException; lines without an id are created.
                    if (olRequest.OrderLineId.HasValue)
                    {
                        var order = this.Ticket.OrderLines.FirstOrDefault(opt => opt.Id == olRequest.OrderLineId);
                        if (order == null) throw new KeyNotFoundException($"OrderLineId {olRequest.OrderLineId} does not currently exist for OrderId {this.Ticket.Id}");

                        olRequest.RecordCreated ??= order.RecordCreated;
                        olRequest.RecordEdited ??= DateTime.UtcNow;

                        EntityPatch.CopyLikeFields<OrderLines>(order, olRequest);

                        if (this.MediaUploadEnabled && olRequest.Media?.Count() > 0)
                        {
                            // Uploaded media is appended to the line's existing media, creating
                            // the list if needed.
                            order.OrderLineMedia ??= new List<OrderLineMedia>();
                            order.OrderLineMedia.AddRange(UploadOrderLineMediaRequests(olRequest.Media));
                        }
                    }
                    else
                    {
                        olRequest.RecordCreated ??= DateTime.UtcNow;
                        olRequest.RecordEdited ??= DateTime.UtcNow;
                        var order = new OrderLines();

                        EntityPatch.CopyLikeFields<OrderLines>(order, olRequest);

                        if (this.MediaUploadEnabled && olRequest.Media?.Count() > 0)
                        {
                            order.OrderLineMedia = this.UploadOrderLineMediaRequests(olRequest.Media);
                        }

                        this.Ticket.OrderLines.Add(order);
                    }
                }
            }
        }

        /// <summary>
        /// Applies a JSON Patch to the ticket after EntityPatch checks it against the Orders type;
        /// an invalid document throws with the validator's error.
        /// </summary>
        public void PatchEntity(JsonPatchDocument patchDoc)
        {
            var validator = new EntityPatch();

            if (!validator.ValidatePatchDoc(typeof(Orders), patchDoc))
                throw new InvalidOperationException("Invalid Instructions: " + validator.LastError);

            patchDoc.ApplyTo(this.Ticket);

            // Set after ApplyTo, so any RecordEdited value in the patch is replaced.
            this.Ticket.RecordEdited = DateTime.UtcNow;

            // Makes Save use keys-only validation, so the names and addresses on the ticket are
            // not recopied.
            this.PatchDocApplied = true;

        }

        /// <summary>
        /// Soft delete: the row stays and only flags change; Save must still be called.
        /// </summary>
        public void DeleteEntity()
        {
            this.Ticket.RecordDeleted = true;
            this.Ticket.RecordEdited = DateTime.UtcNow;
        }

        public void UpdateDeliveryStatus(OrderDeliveryStatuses newStatus)
        {
            // An unchanged status returns early, so neither the timestamp nor the flag for Save is
            // touched.
            if (this.Ticket.DeliveryStatus == newStatus) return;

            this.deliveryStatusUpdated = true;

            this.Ticket.DeliveryStatus = newStatus;
            this.Ticket.DeliveryStatus_DateTimeUTC = DateTime.UtcNow;
        }

        /// <summary>
        /// Requires every order line to have a database id, because PriceManager is pointed at
        /// lines by id; it sets pricing method, base amount and unit price on each line without
        /// saving.
        /// </summary>
        public void RecalculatePrice(PriceManagerSettings priceManagerSettings = null)
        {
            if (this.Ticket.OrderLines.Any(ol => ol.Id == 0))
                throw new InvalidOperationException("Cannot calculate pricing on Tickets with unsaved orderlines");

            // With no settings passed, the ticket department's price settings are loaded.
            if (priceManagerSettings == null)
            {
                var appSettingsManager = new AppSettingsManager(_ctx);
                priceManagerSettings = appSettingsManager.GetPriceManagerSettings(this.Ticket.DepartmentId);
            }

            var priceManager = new PriceManager(_ctx, priceManagerSettings);
            foreach (var ol in this.Ticket.OrderLines)
            {
                priceManager.SetOrderline(ol.Id);
                var priceData = priceManager.GetPrice();
                ol.PricingMethod = (int)priceData.Method;
                ol.BaseAmount = priceData.OrderLinePrice;
                ol.ProductUnitPrice = priceData.ProductUnitPrice;
            }
        }

        /// <summary>
        /// Runs validation, stamps DeliveredBy, checks create or update permission, then saves; the
        /// first SaveChanges must come before pricing and media because both need database ids.
        /// </summary>
        public void Save(AuthResult authResult, int iw8LocationId, bool validate = true, bool recalculatePrices = true)
        {
            if (validate)
            {
                // After a patch only key existence is checked; otherwise ValidateOrder and
                // ValidateOrderline also refresh copied fields.
                if (PatchDocApplied) this.ValidateOrderKeysOnly();
                else this.Validate();
            }

            if (deliveryStatusUpdated)
            {
                // DeliveredBy takes the user or driver email, or the API token name; other account
                // types leave it unchanged.
                switch (authResult.AuthedAccount.AccountType)
                {
                    case AccountType.WebUser:
                        Ticket.DeliveredBy = ((IW8Users)authResult.AuthedAccount.Account).Email;
                        break;
                    case AccountType.Driver:
                        Ticket.DeliveredBy = ((IW8Drivers)authResult.AuthedAccount.Account).Email;
                        break;
                    case AccountType.API:
                        Ticket.DeliveredBy = ((IW8APIToken)authResult.AuthedAccount.Account).Name;
                        break;
                }

            }

            // Id 0 marks a new ticket that needs create permission and is added to the context; a
            // loaded ticket needs update permission and is already tracked.
            if (Ticket.Id == 0)
            {
                if (!authResult.HasObjectPermission(Ticket, AuthTablePermissions.Create, iw8LocationId)) throw new UnauthorizedAccessException("User does not have create permissions for this ticket");
                this._ctx.Orders.Add(Ticket);
            }
            else
            {
                if (!authResult.HasObjectPermission(Ticket, AuthTablePermissions.Update, iw8LocationId)) throw new UnauthorizedAccessException("User does not have write permissions for this ticket");
            }

            // Permission failures throw before this point, so nothing is written; after this call
            // the ticket and its lines have ids.
            _ctx.SaveChanges();

            // RecalculatePrice rejects lines with id 0, so it can only run after the first save.
            if (recalculatePrices)
                this.RecalculatePrice();

            if (this.NewMedia != null)
            {
                foreach (var media in NewMedia)
                {
                    media.RelateName = "Weighing";
                    // The ticket id exists only after the first save, so media is linked here even
                    // for a new ticket.
                    media.RelateId = this.Ticket.Id.ToString();
                }

                // Only new media is added; existing entries are tracked rows and their changes are
                // written by SaveChanges.
                _ctx.Media.AddRange(NewMedia.Where(media => media.Id == 0));
            }

            // A second write stores prices and media; it is skipped when neither was changed.
            if (recalculatePrices || this.NewMedia != null)
                _ctx.SaveChanges();
        }

    }
}
