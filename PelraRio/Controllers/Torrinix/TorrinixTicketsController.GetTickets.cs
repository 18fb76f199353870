/*
 * Serves the read side of the tickets API: one action returns every order as a ticket, and the
 * other returns the single order whose id matches the route value. Both build the same nested
 * shape straight from the Orders set in one query, including each order's products with their
 * condition and grade codes and names. An empty list or a missing id is signalled by throwing, so
 * every outcome leaves through the same two catch blocks. BaseException types become responses
 * through ToActionResult, while any other exception is logged and rewrapped as a
 * BadRequestException that carries the traced messages of the original.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Handlebars.Net.Helpers;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PelraRio.API_Models.Rest;
using PelraRio.Common;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.Extensions;
using PelraRio.Common.Helpers;
using PelraRio.Controllers.Torrinix.OrderManager;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Exceptions.REST;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.WeighingSystem;
using PelraRio.WebServices;

namespace PelraRio.Controllers.Torrinix
{
    [Route("api/torrinix/v1/tickets")]
    [FormatFilter]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class TorrinixTicketsController : Controller
    {

        /// <summary>
        /// Gets a list of tickets
        /// </summary>
        /// <response code="204">No content found.</response>
        [HttpGet]
        [ProducesResponseType(typeof(NoContentApiModel), 204)]
        [Produces("application/json", "text/json", "application/xml")]
        public async Task<IActionResult> GetTickets()
        {
            // The context is a using declaration, so it is disposed when the method returns; the
            // query is fully materialized by ToListAsync before that happens.
            try
            {
                using WeighingSystemContext context = new WeighingSystemContext();

                // external_uid left-pads the order id with zeros to eight characters, so "1234"
                // becomes "00001234", and an id of eight or more characters is kept as is. Each
                // nested object repeats the same column as both its own id and legacy_id. details
                // holds one entry per related product and is an empty list for an order with no
                // products.
                List<ExpandoObject> tickets = await context.Orders
                    .WithJsonSerializer()
                    .Select(ord => new
                    {
                        order_id = ord.OrderId,
                        external_uid = ord.OrderId.PadLeft(8, '0'),
                        ticket_time = ord.Time,
                        exit_time = ord.Time2,
                        weighbridge_id = ord.YardId,
                        company = new
                        {
                            company_id = ord.CompanyCustId,
                            legacy_id = ord.CompanyCustId
                        },
                        carrier = new
                        {
                            carrier_id = ord.CarrierId,
                            legacy_id = ord.CarrierId
                        },
                        site = new
                        {
                            site_id = ord.SiteId,
                            legacy_id = ord.SiteId
                        },
                        tripdocket_no = ord.DispatchDocket,
                        vehicle = new
                        {
                            weight = ord.TotalWeight
                        },
                        details = ord.Product.Select(prd => new
                        {
                            order_id = prd.OrderId,
                            product_id = prd.ProductId,
                            condition = new
                            {
                                condition_id = prd.ConditionId,
                                condition_code = prd.Condition.Code,
                                description = prd.Condition.Name
                            },
                            grade = new
                            {
                                grade_id = prd.GradeId,
                                grade_code = prd.Grade.Code,
                                description = prd.Grade.Name
                            },
                            weight = prd.Weight
                        })
                        .ToList<dynamic>()
                    })
                    .ToListAsync();

                // An empty result is reported by throwing rather than returning Ok with an empty
                // list, which matches the 204 response documented for this action.
                if (tickets.Count == 0)
                {
                    // The throw is caught by one of the catch blocks below, and the block that
                    // matches its type turns it into the response.
                    throw new NoContentException();
                }

                Trace.WCR("Success", 200);
                return Ok(tickets);
            }
            catch (BaseException BaseException)
            {
                // Exceptions in the BaseException hierarchy already carry their own response
                // details, so they are logged and converted without changes.
                Log.Error("Failed to obtain tickets", BaseException);
                return BaseException.ToActionResult();
            }
            catch (Exception Ex)
            {
                // Any other exception, whether from the database or from the projection, is logged
                // with its original details before it is replaced.
                Log.Error("Failed to obtain tickets", Ex);

                // The unexpected failure is converted into a bad request, and the messages traced
                // from the original exception are kept in AdditionalDescription.
                BadRequestException BaseException = new BadRequestException();
                BaseException.Message = "Request rejected.";
                BaseException.Description = "Failed to obtain tickets";
                BaseException.AdditionalDescription = Traceback.GetMessages(Ex);

                return BaseException.ToActionResult();
            }
        }

        #region GETTER methods

        /// <summary>
        /// Gets a ticket based on the supplied ticket id
        /// </summary>
        /// <remarks>
        /// Sample:
        /// 
        ///     GET:api/torrinix/v1/tickets/{id}
        /// </remarks>
        /// <response code="200">Ticket.</response>
        /// <response code="400">Bad request.</response>
        /// <response code="404">Resource specified does not exist.</response>
        [HttpGet, Route("{id}")]
        [ProducesResponseType(typeof(ExpandoObject), 200)]
        [ProducesResponseType(typeof(BadRequestApiModel), 400)]
        [ProducesResponseType(typeof(NotFoundApiModel), 404)]
        [Produces("application/json", "text/json", "application/xml")]
        public async Task<IActionResult> GetTicket(string id)
        {
            try
            {
                using WeighingSystemContext context = new WeighingSystemContext();

                // This is the same projection as GetTickets, filtered on the projected order_id.
                // order_id carries OrderId unchanged, so id must match the stored value exactly:
                // "00001234" does not find the order whose OrderId is "1234", because padding
                // applies only to external_uid.
                dynamic? ticket = await context.Orders
                    .WithJsonSerializer()
                    .Select(ord => new
                    {
                        order_id = ord.OrderId,
                        external_uid = ord.OrderId.PadLeft(8, '0'),
                        ticket_time = ord.Time,
                        exit_time = ord.Time2,
                        weighbridge_id = ord.YardId,
                        company = new
                        {
                            company_id = ord.CompanyCustId,
                            legacy_id = ord.CompanyCustId
                        },
                        carrier = new
                        {
                            carrier_id = ord.CarrierId,
                            legacy_id = ord.CarrierId 
                        },
                        site = new
                        {
                            site_id = ord.SiteId,
                            legacy_id = ord.SiteId 
                        },
                        tripdocket_no = ord.DispatchDocket ,
                        vehicle = new
                        {
                            weight = ord.TotalWeight
                        },
                        details = ord.Product.Select(prd => new {
                            order_id = prd.OrderId,
                            product_id = prd.ProductId,
                            condition = new
                            {
                                condition_id = prd.ConditionId,
                                condition_code = prd.Condition.Code,
                                description = prd.Condition.Name
                            },
                            grade = new
                            {
                                grade_id = prd.GradeId,
                                grade_code = prd.Grade.Code,
                                description = prd.Grade.Name
                            },
                            weight = prd.Weight
                        })
                        .ToList<dynamic>()
                    })
                    .FirstOrDefaultAsync(ord => ord.order_id == id);

                // FirstOrDefaultAsync yields null when no order id equals the supplied id, and
                // that case is turned into the documented 404.
                if (ticket is null)
                {
                    throw new ResourceNotFoundException();
                }

                Trace.WCR("Success", 200);
                return Ok(ticket);
            }
            catch (BaseException BaseException)
            {
                // Errors raised on purpose, such as the not-found case above, pass through here
                // and keep the status their type defines.
                Log.Error("Failed to obtain ticket", BaseException);
                return BaseException.ToActionResult();
            }
            catch (Exception Ex)
            {
                // Unexpected failures follow the same rewrap path as in GetTickets and differ only
                // in the text of the description.
                Log.Error("Failed to obtain ticket", Ex);

                BadRequestException BaseException = new BadRequestException();
                BaseException.Message = "Request rejected.";
                BaseException.Description = "Failed to obtain ticket";
                BaseException.AdditionalDescription = Traceback.GetMessages(Ex);

                return BaseException.ToActionResult();
            }
        }

        #endregion
    }
}
