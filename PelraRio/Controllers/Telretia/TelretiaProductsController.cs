/*
 * Exposes per-yard product records over HTTP: a filtered and priced product search, a
 * next-reference-number lookup, update, create and soft delete. Each action first calls the
 * Telretia authorization service for the yard and then opens that yard's database context through
 * DBAccess. The object returned by authorization is used again later: search passes its query
 * through it, and update passes it to SaveChanges. Products are never removed from the table;
 * delete sets RecordDeleted, and search excludes flagged rows. Reference numbers come from the
 * highest stored RefNo plus one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PelraRio.SQL;
using PelraRio.SQL.Databases;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.APIModels.Response;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using Microsoft.EntityFrameworkCore;
using PelraRio.Security.Extensions;
using PelraRio.APIModels.Request;
using PelraRio.Common.Utilities;

namespace PelraRio.Controllers.Telretia
{
    [FormatFilter]
    [Route("api/telretia/v1/products")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public class TelretiaProductsController : Controller
    {
        /// <summary>
        /// Built once per controller instance from the settings/security context and shared by all
        /// actions for the Authorize calls.
        /// </summary>
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaProductsController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx);
        }

        /// <summary>
        /// Casting to int? makes Max return null on an empty table instead of throwing, so the
        /// first product gets 1; with RefNos 3 and 7 stored it returns 8. Soft-deleted rows count
        /// too, so their numbers are not handed out again.
        /// </summary>
        private int NextRefNo(WeighingSystemContext _context)
        {
            return (_context.Products.Max(m => (int?)m.RefNo) ?? 0) + 1;
        }

        /// <summary>
        /// Opens its own yard context rather than sharing one, and matches soft-deleted rows as
        /// well, since RecordDeleted is not checked.
        /// </summary>
        private bool ProductsExists(int id, int yardid)
        {
            using (var _context = new DBAccess().GetContext(yardid))
            {
                return _context.Products.Any(e => e.Id == id);
            }
        }

        [HttpGet("{yardid}", Name = "GetProducts")]
        [ProducesResponseType(typeof(List<ProductSearchView>), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> GetTelretiaProducts([FromRoute] int yardid,
            [FromQuery] int productid, [FromQuery] int productRefNo, [FromQuery] int limit, [FromQuery] string order,
            [FromQuery] string search, [FromQuery] int days, [FromQuery] int clientid, [FromQuery] int projectid,
            [FromQuery] int? groupId = null, [FromQuery] int? groupRefNo = null, [FromQuery] int? departmentId = null,
            [FromQuery] string accountNo = null)
        {
            // Read permission on the Products table for this yard; the result is kept because
            // FilterQuery applies it to the query near the end.
            var _authResult = _authSvc.Authorize(
                Request, 
                yardid, 
                typeof(Products), 
                AuthTablePermissions.Read);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // The query stays deferred until the projection's ToList, so every filter below
                // becomes part of one database query.
                var productQuery = _context.Products.Where(opt => opt.RecordDeleted == false);

                // A nonzero productid selects by Id and skips every other filter and the ordering,
                // though the authorization filter and limit still apply.
                if (productid != 0)
                {
                    productQuery = productQuery.Where(opt => opt.Id == productid);
                }
                else
                {
                    if (!string.IsNullOrEmpty(search))
                    {
                        // Upper-casing both the term and the columns gives a case-insensitive
                        // substring match on either name or account number.
                        search = search.ToUpper();
                        productQuery = productQuery
                            .Where(prod => prod.Name.ToUpper().Contains(search) || prod.AccountNo.ToUpper().Contains(search));
                    }

                    if (!string.IsNullOrEmpty(accountNo))
                    {
                        productQuery = productQuery.Where(prod => prod.AccountNo.ToUpper().Contains(accountNo.ToUpper()));
                    }

                    // A group RefNo takes precedence: it is resolved to an Id that overwrites any
                    // groupId passed, and an unknown RefNo ends the request with 400 rather than
                    // returning an empty list.
                    if (groupRefNo.HasValue)
                    {
                        groupId = _context.ProductGroups.FirstOrDefault(opt => opt.RefNo == groupRefNo.Value)?.Id;

                        if (!groupId.HasValue)
                        {
                            return BadRequest(new ErrorResultView {ErrorReason = $"GroupRefNo provided ({groupRefNo.Value}) does not exist"});
                        }
                    }

                    if (groupId.HasValue)
                    {
                        productQuery = productQuery.Where(opt => opt.ProductGroupId == groupId.Value);
                    }

                    if (productRefNo != 0)
                    {
                        productQuery = productQuery.Where(opt => opt.RefNo == productRefNo);
                    }

                    if (departmentId.HasValue)
                    {
                        // The restricted ids are loaded into memory first, then excluded, so
                        // products listed for the department are left out of the result.
                        var restrictedProductIds = _context.DepartmentProductRestrictions
                            .Where(opt => opt.DepartmentId == departmentId.Value && opt.ProductId.HasValue)
                            .Select(opt => opt.ProductId.Value)
                            .ToList();
                        productQuery = productQuery.Where(opt => !restrictedProductIds.Contains(opt.Id));
                    }

                    if (!string.IsNullOrEmpty(order))
                    {
                        // Only "desc", "asc" and "top" are recognised, case-insensitively; any
                        // other value leaves the query in whatever order the database returns.
                        switch (order.ToLower())
                        {
                            case "desc":
                                productQuery = productQuery.OrderByDescending(m => m.RecordCreated);
                                break;
                            case "asc":
                                productQuery = productQuery.OrderBy(m => m.RecordCreated);
                                break;
                            case "top":
                                // The window counts back from local time: days=7 looks at order
                                // lines created in the last seven days, and days=0 falls back to
                                // 3650 days.
                                DateTime searchDate = DateTime.Now;
                                if (days != 0)
                                {
                                    searchDate = searchDate.AddDays((days * -1));
                                }
                                else
                                {
                                    searchDate = searchDate.AddDays(-3650);
                                }
                                // Groups order lines in the window by product and ranks the groups
                                // by line count, highest first.
                                var ol = (from or in _context.OrderLines
                                    where or.RecordCreated >= searchDate
                                    group or by or.ProductId
                                    into pi
                                    let count = pi.Count()
                                    orderby count descending
                                    select new {ID = pi.Key, count}).ToList();
                                // Here limit trims the ranked id list; it is applied again to the
                                // product query further down.
                                if (limit != 0) ol = ol.Take(limit).ToList();

                                var temp = ol.Select(i => i.ID).ToList();
                                // This narrows the set to the top ids and orders the products by
                                // their count, most sold first.
                                productQuery = productQuery.Where(v => temp.Contains(v.Id))
                                    .OrderByDescending(v => _context.OrderLines.Count(o => o.ProductId == v.Id && o.RecordCreated >= searchDate));
                                break;                                                  
                        }                             
                    }

                }

                // The per-yard authorization filter runs before the limit, so the limit counts
                // only rows the caller may read. A limit of 0 means no limit.
                productQuery = _authResult.FilterQuery(productQuery, yardid);
                if (limit != 0)
                {
                    productQuery = productQuery.Take(limit);
                }
                // Executes the query and projects each row into the response shape; UnitName reads
                // through the Unit navigation inside the projection.
                var products = productQuery
                    .Select(product => new ProductSearchView
                    {
                        Id = product.Id,
                        Name = product.Name,
                        RecordCreated = product.RecordCreated,
                        RefNo = product.RefNo,
                        ProductGroupId = product.ProductGroupId,
                        ProductTypeId = product.ProductTypeId,
                        SalesTax = product.Vatpercent,
                        MinimumPrice = product.MinTotalPrice,
                        UnitId = product.UnitId,
                        UnitName = product.Unit.Name,
                        IncomeAccount = product.QbincomeAccount,
                        BushelAmount = product.LbsperBushel,
                        UnitPrice = product.UnitPrice,
                        RecordDeleted = product.RecordDeleted,
                        AccountNo = product.AccountNo
                    }).ToList();

                var ids = products.Select(opt => opt.Id).ToList();
                // Every non-deleted price list detail in the yard is loaded into memory so the
                // per-product lookup below needs no further queries.
                var priceListDetails = _context.PriceListDetails.Where(opt => opt.RecordDeleted == false).ToList();

                int? clientPLID = null, projectPLID = null;

                // A clientid or projectid of 0 means none, and an id that doesn't match a row
                // leaves its price list null.
                if (clientid != 0)
                {
                    clientPLID = _context.Clients.FirstOrDefault(opt => opt.Id == clientid)?.PriceListId;
                }

                if (projectid != 0)
                {
                    projectPLID = _context.Projects.FirstOrDefault(opt => opt.Id == projectid)?.PriceListId;
                }

                products.ForEach(prod =>
                {
                    // The project's price list wins over the client's: with client list 4 and
                    // project list 9, list 9 is used; if the project has no list, list 4 is used.
                    var priceListId = projectPLID ?? clientPLID;

                    if (priceListId != null)
                    {
                        // When the chosen list has no entry for this product, the product's own
                        // UnitPrice is kept.
                        prod.UnitPrice = priceListDetails.FirstOrDefault(opt =>
                            opt.ProductId == prod.Id && opt.PriceListId == priceListId.Value)?.Value ?? prod.UnitPrice;
                    }
                });
                return Ok(products);
            }


        }

        [HttpGet("{yardid}/nextrefno")]
        [ProducesResponseType(typeof(int), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetNextRefNo(int yardid)
        {
            // Authorization here passes a flag instead of a table type and permission.
            var _authResult = _authSvc.Authorize(
                Request, 
                yardid,
                true);

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Same calculation as NextRefNo. Nothing is reserved, so a later create works out
                // its own number and may not receive this one.
                return Ok((_context.Products.Max(m => (int?)m.RefNo) ?? 0) + 1);
            }
        }

        [HttpPut("{yardid}")]
        [ProducesResponseType(typeof(ProductView), 201)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> PutProducts([FromRoute] int yardid, [FromBody] ModifyProductRequest product)
        {
            // Requires Update permission on Products; the result is passed to SaveChanges below.
            var _authResult = _authSvc.Authorize(
                Request, 
                yardid, 
                typeof(Products), 
                AuthTablePermissions.Update);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // The target row is found by the Id in the body, not by the route; a missing row
                // raises EntityNotFoundException instead of returning a result.
                var _product = _context.Products.FirstOrDefault(opt => opt.Id == product.Id);

                if (_product == null)
                {
                    throw new EntityNotFoundException();
                }

                int? productGroupId = null;
                // A group RefNo overrides ProductGroupId in the request, and an unknown RefNo is
                // rejected with 400 before anything is changed.
                if (product.ProductGroupRefNo != null)
                {
                    var productGroup = _context.ProductGroups.FirstOrDefault(opt => opt.RefNo == product.ProductGroupRefNo.Value);
                    productGroupId = productGroup?.Id;

                    if (productGroupId == null)
                    {
                        return BadRequest(new ErrorResultView{ErrorReason = $"Invalid Product Group RefNo ({product.ProductGroupRefNo})"});
                    }

                    product.ProductGroupId = productGroupId;
                }

                #region Catching nulls

                // CompanyId and Exportable are taken from the stored row, so the request cannot
                // change them.
                product.CompanyId = _product.CompanyId;
                // Forcing RecordDeleted to false means updating a soft-deleted product restores
                // it.
                product.RecordDeleted = false;
                product.RecordEdited = DateTime.UtcNow;
                // Nullable request fields get fixed defaults before copying, so a field left out
                // of the request becomes false, zero, 3 for Direction or true for PrintTicket
                // rather than keeping the stored value.
                product.AddProduct = product.AddProduct ?? false;
                product.AutoAddProduct = product.AutoAddProduct ?? false;
                product.AutoAddBySchedule = product.AutoAddBySchedule ?? false;
                product.EnableVin = product.EnableVin ?? false;
                product.IncludeProduct = product.IncludeProduct ?? false;
                product.UseCarRef = product.UseCarRef ?? false;
                product.UseWholesale = product.UseWholesale ?? false;
                product.PriceOnSecondUnit = product.PriceOnSecondUnit ?? false;
                product.InventoryProduct = product.InventoryProduct ?? false;
                product.PrintTicket = product.PrintTicket ?? true;
                product.MinTotalPrice = product.MinTotalPrice ?? decimal.Zero;
                product.Direction = product.Direction ?? 3;
                product.CalcFormulaId = product.CalcFormulaId ?? 0;
                product.TaxExcise = product.TaxExcise ?? decimal.Zero;
                product.PriceThreshold = product.PriceThreshold ?? decimal.Zero;
                product.HumidityPercent = product.HumidityPercent ?? decimal.Zero;
                product.ImpuritiesPercent = product.ImpuritiesPercent ?? decimal.Zero;
                product.BaseMoisture = product.BaseMoisture ?? decimal.Zero;
                product.LbsperBushel = product.LbsperBushel ?? decimal.Zero;
                product.ShrinkFactor = product.ShrinkFactor ?? decimal.Zero;
                product.Vatpercent = product.Vatpercent ?? decimal.Zero;
                product.CostUnitPrice = product.CostUnitPrice ?? decimal.Zero;
                product.Exportable = _product.Exportable;
                // TaxExempt is read from the stored row, with false when that is null, so the
                // value sent in the request is replaced.
                product.TaxExempt = _product.TaxExempt ?? false;
                #endregion

                // Copies the request's matching fields onto the tracked entity; CopyLikeFields
                // takes the destination first, as in the create action.
                EntityPatch.CopyLikeFields(_product, product);

                _context.SaveChanges(_authResult, yardid);
            }

            // Returns 201 with the request object as adjusted above, not a fresh read of the row.
            return StatusCode(201, product);
        }

        [HttpPost("{yardid}")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> PostProducts(int yardid, [FromBody] ModifyProductRequest product)
        {
            var _authResult = _authSvc.Authorize(
                Request, 
                yardid, 
                true);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                int? productGroupId = null;
                if (product.ProductGroupRefNo != null)
                {
                    var productGroup = _context.ProductGroups.FirstOrDefault(opt => opt.RefNo == product.ProductGroupRefNo.Value);
                    productGroupId = productGroup?.Id;

                    if (productGroupId == null)
                    {
                        return BadRequest(new ErrorResultView { ErrorReason = $"Invalid Product Group RefNo ({product.ProductGroupRefNo})" });
                    }

                    product.ProductGroupId = productGroupId;
                }

                // The duplicate check looks only at non-deleted products, so a RefNo held only by
                // a deleted product may be reused when it is given explicitly.
                if (product.RefNo != 0 &&
                    _context.Products.Any(opt => opt.RecordDeleted == false && opt.RefNo == product.RefNo))
                {
                    return BadRequest(new ErrorResultView("Invalid Input", $"Reference Number provided {product.RefNo} is already in use"));
                }

                // A RefNo of 0 means assign one; NextRefNo also counts deleted rows, so an
                // assigned number is above every stored one.
                if (product.RefNo == 0)
                {
                    product.RefNo = NextRefNo(_context);
                }

                #region Catching nulls

                // Every new product gets CompanyId 1; boolean flags such as AddProduct are not
                // defaulted here, unlike in the update action.
                product.CompanyId = 1;
                product.MinTotalPrice = product.MinTotalPrice ?? decimal.Zero;
                product.Direction = product.Direction ?? 3;
                product.CalcFormulaId = product.CalcFormulaId ?? 0;
                product.TaxExcise = product.TaxExcise ?? decimal.Zero;
                product.PriceThreshold = product.PriceThreshold ?? decimal.Zero;
                product.HumidityPercent = product.HumidityPercent ?? decimal.Zero;
                product.ImpuritiesPercent = product.ImpuritiesPercent ?? decimal.Zero;
                product.BaseMoisture = product.BaseMoisture ?? decimal.Zero;
                product.LbsperBushel = product.LbsperBushel ?? decimal.Zero;
                product.ShrinkFactor = product.ShrinkFactor ?? decimal.Zero;
                product.Vatpercent = product.Vatpercent ?? decimal.Zero;
                product.CostUnitPrice = product.CostUnitPrice ?? decimal.Zero;
                // A missing type or group falls back to id 1; a group resolved from a RefNo above
                // already fills ProductGroupId, so the fallback does not override it.
                product.ProductTypeId = product.ProductTypeId ?? 1;
                product.ProductGroupId = product.ProductGroupId ?? 1;
                product.TaxExempt = product.TaxExempt ?? false;
                #endregion

                var dbObj = new Products();

                try
                {
                    EntityPatch.CopyLikeFields(dbObj, product);

                    _context.Products.Add(dbObj);
                    // Mapping and save failures are caught and returned as 500, with the full
                    // exception text in the body.
                    await _context.SaveChangesAsync();
                }
                catch (Exception e)
                {
                    return StatusCode(500,
                        new ErrorResultView
                        {
                            ErrorReason = "Exception thrown when attempting to process request",
                            ExceptionMessage = e.ToString(),
                        });
                }


                // The new Id is read from the entity after saving and copied into the response
                // object.
                product.Id = dbObj.Id;
            }

            return StatusCode(201, product);
        }

        [HttpDelete("{yardid}")]
        [ProducesResponseType(typeof(ProductView), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> DeleteProducts([FromRoute] int yardid, [FromBody] ProductView product)
        {
            // Only the Id from the body is used to find the product; the other ProductView fields
            // are ignored.
            var _authResult = _authSvc.Authorize(
                Request, 
                yardid, 
                true);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                var products = await _context.Products.SingleOrDefaultAsync(m => m.Id == product.Id);

                if (products == null)
                {
                    throw new EntityNotFoundException();
                }

                // Soft delete: the row stays and only its flag changes, so search stops returning
                // it, while RefNo allocation and the update action can still reach it.
                products.RecordDeleted = true;
                _context.Products.Update(products);

                await _context.SaveChangesAsync();
                // Responds with the product as it is now, with RecordDeleted set.
                return Ok(new ProductView(products));
            }
        }
    }
}
