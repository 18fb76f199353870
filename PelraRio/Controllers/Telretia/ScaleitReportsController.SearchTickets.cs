/*
 * Serves POST api/scaleit/v1/reports/tickets for the ScaleitReportsController partial class and
 * returns matching weighing tickets as a list of flat JSON objects. The request body goes through
 * HttpReturnHelper.ValidateAndReturn, whose lambda gets a systemDataMng and builds a LINQ query
 * over its Tickets set. The query is narrowed step by step by the caller's company and by any
 * optional criteria, then projected and run with ToList. Each row is then copied in memory, with
 * extra unit-converted weight and price fields taken from a ScaleitConversions object that is
 * loaded once before the loop.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using PelraRio.API_Models.Scaleit_Models;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.Helpers;
using PelraRio.Common.Auth;
using PelraRio.Common.Caching;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Managers;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using Newtonsoft.Json;
using EntityGraphQL.Compiler;
using System.Linq;
using PelraRio.Common.Utilities;
using System.Net.NetworkInformation;
using System.Linq.Expressions;
using EntityGraphQL;
using HandlebarsDotNet.Helpers;
using PelraRio.API_Models.Models;

namespace PelraRio.Controllers.Telretia
{
    [FormatFilter]
    [Route("api/scaleit/v1/reports")]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    [Produces("application/json")]
    public partial class ScaleitReportsController : Controller
    {

        /// <summary>
        /// Search for Tickets by criteria
        /// </summary>
        [HttpPost("tickets")]
        public IActionResult SearchTickets([FromBody] API_Models.Scaleit_Models.ReportSearchModel searchModel)
        {
            // The lambda's List<dynamic> return value is passed back through ValidateAndReturn
            // together with this controller and the bound searchModel, so the body only has to
            // build the list.
            return HttpReturnHelper.ValidateAndReturn<API_Models.Scaleit_Models.ReportSearchModel, List<dynamic>>(this, searchModel, systemDataMng =>
            {
                // The conversions are set up for the caller's company. Load is called here, before
                // the per-ticket loop, because that loop calls HasConversion and
                // GetConversionFactor on this object for every row.
                PelraRio.Common.Utilities.ScaleitConversions conversions = new PelraRio.Common.Utilities.ScaleitConversions(User.GetCompanyId().Value);
                conversions.Load();



                // Rows whose TicketID is 0 are excluded before any other filter applies.
                var query = from t in systemDataMng.Database.Tickets
                            where t.TicketID != 0
                            select t;
                var callerCompanyId = User.GetCompanyId().Value;
                // This tenant filter always applies, whatever the request contains, so results
                // stay within the company taken from the caller's identity.
                query = query.Where(t => t.CompanyId == callerCompanyId);
                // A companyId of 0 means no extra company filter. Any other value is added on top
                // of the caller filter, so a companyId that differs from the caller's matches no
                // tickets.
                if (searchModel.companyId != 0)
                {
                    query = query.Where(t => t.CompanyId == searchModel.companyId);
                }

                // A null or empty ticketStatus leaves the status unfiltered. Any other value must
                // match TicketStatus exactly.
                if (!string.IsNullOrEmpty(searchModel.ticketStatus))
                {
                    query = query.Where(t => t.TicketStatus == searchModel.ticketStatus);
                }


                // Both null and 0 count as no ticket-number criterion, so searching for ticket
                // number 0 returns tickets of every number.
                if (searchModel.ticketNumber != null && searchModel.ticketNumber != 0)
                {
                    query = query.Where(t => t.TicketNumber == searchModel.ticketNumber);
                }



                // The projection runs as one query through ToList. It reads fields of the related
                // user, facility and client records. The original and destination company names
                // become an empty string when the related client is null, so those fields are
                // never null in the output.
                var ticketsList = query.Select(opt => new
                {

                    opt.TicketID,
                    opt.ClientId,
                    opt.TicketDate,
                    opt.companyId,
                    opt.DriverAge,
                    opt.DriverCode,
                    opt.DriverIdNumber,
                    opt.DriverMobileCode,
                    opt.DriverName,
                    opt.HTotal,
                    opt.InsuranceTotal,
                    opt.ProductId,
                    opt.ProdName,
                    opt.PurchaseOrderNumber,
                    opt.ReleaseNumber,
                    opt.StateFeeTotal,
                    opt.TicketNumber,
                    opt.TicketPrice,
                    opt.TicketPriceWithTax,
                    opt.TicketWeight,
                    opt.ProductCode,
                    opt.TransactionType,
                    opt.VehicleId,
                    opt.VehicleRegoNo,
                    opt.ZoneID,
                    opt.ZoneName,
                    opt.Weighing1UserId,
                    opt.User_Weighing1.Username,
                    Weighing1UserName = opt.User_Weighing1.Username,
                    Weighing2UserName = opt.User_Weighing2.Username,
                    opt.Weighing2UserId,
                    opt.Custom2,
                    Weighing1FacilityId = opt.Facility_Weighing1.Id,
                    Weighing2FacilityId = opt.Facility_Weighing2.Id,
                    Weighing1FacilityName = opt.Facility_Weighing1.Name,
                    Weighing2FacilityName = opt.Facility_Weighing2.Name,
                    opt.ClientReference,
                    opt.ClientName,
                    opt.ClientPurchaseOrder,


                    OriginalCompanyName = opt.Original_Client != null ? opt.Original_Client.Name : "",
                    DestinationCompanyName = opt.Destination_Client != null ? opt.Destination_Client.Name : "",
                    opt.ReferenceNumber,
                    opt.ReferenceName,
                    opt.EntryPoint,
                    opt.PointOfRelease,
                    opt.Reference,
                    opt.StockYardId,

                }).ToList();


                // The result list is typed dynamic because its elements are anonymous objects
                // built in the loop below.
                List<dynamic> reportTicketsList = new List<dynamic>();

                // The second pass runs on materialized rows, so the conversion lookups below are
                // ordinary method calls per ticket and are not part of the database query. No
                // matching rows give an empty list.
                foreach (var ticket in ticketsList)
                {

                    // Each copied row gains slot-2 and slot-3 fields. When HasConversion(slot,
                    // ProductCode) is true, weight, price, price with tax and state fee are each
                    // multiplied by that slot's factor. For example, TicketWeight 10 with a factor
                    // of 2.5 gives TicketWeight2 = 25. When it is not true, all four fields for
                    // that slot are null.
                    reportTicketsList.Add(new
                    {
                        ticket.TicketID,
                        ticket.ClientId,
                        ticket.TicketDate,
                        ticket.companyId,
                        ticket.DriverAge,
                        ticket.DriverCode,
                        ticket.DriverIdNumber,
                        ticket.DriverMobileCode,
                        ticket.DriverName,
                        ticket.HTotal,
                        ticket.InsuranceTotal,
                        ticket.ProductId,
                        ticket.ProdName,
                        ticket.PurchaseOrderNumber,
                        ticket.ReleaseNumber,
                        ticket.StateFeeTotal,
                        ticket.TicketNumber,
                        ticket.TicketPrice,
                        ticket.TicketPriceWithTax,
                        ticket.TicketWeight,
                        ticket.ProductCode,
                        ticket.TransactionType,
                        ticket.VehicleId,
                        ticket.VehicleRegoNo,
                        ticket.ZoneID,
                        ticket.ZoneName,
                        ticket.Weighing1UserId,
                        ticket.Username,
                        ticket.Weighing1UserName,
                        ticket.Weighing2UserName,
                        ticket.Weighing2UserId,
                        ticket.Custom2,
                        ticket.Weighing1FacilityId,
                        ticket.Weighing2FacilityId,
                        ticket.Weighing1FacilityName,
                        ticket.Weighing2FacilityName,
                        ticket.ClientReference,
                        ticket.ClientName,
                        ticket.ClientPurchaseOrder,
                        ticket.OriginalCompanyName,
                        ticket.DestinationCompanyName,
                        ticket.ReferenceNumber,
                        ticket.ReferenceName,
                        ticket.EntryPoint,
                        ticket.PointOfRelease,
                        ticket.Reference,
                        ticket.StockYardId,

                        TicketWeight2 =(conversions.HasConversion(2, ticket.ProductCode) == true ?(ticket.TicketWeight * conversions.GetConversionFactor(2, ticket.ProductCode)) : null),
                        TicketPrice2 = (conversions.HasConversion(2, ticket.ProductCode) == true ? (ticket.TicketPrice * conversions.GetConversionFactor(2, ticket.ProductCode)) : null),
                        TicketPriceWithTax2 = (conversions.HasConversion(2, ticket.ProductCode) == true ? (ticket.TicketPriceWithTax * conversions.GetConversionFactor(2, ticket.ProductCode)) : null),
                        StateFeeTotal2 = (conversions.HasConversion(2, ticket.ProductCode) == true ? (ticket.StateFeeTotal * conversions.GetConversionFactor(2, ticket.ProductCode)) : null),

                        TicketWeight3 = (conversions.HasConversion(3, ticket.ProductCode) == true ? (ticket.TicketWeight * conversions.GetConversionFactor(3, ticket.ProductCode)) : null),
                        TicketPrice3 =  (conversions.HasConversion(3, ticket.ProductCode) == true ? (ticket.TicketPrice * conversions.GetConversionFactor(3, ticket.ProductCode)) : null)  ,
                        TicketPriceWithTax3 = (conversions.HasConversion(3, ticket.ProductCode) == true ? (ticket.TicketPriceWithTax * conversions.GetConversionFactor(3, ticket.ProductCode)) : null),
                        StateFeeTotal3 = (conversions.HasConversion(3, ticket.ProductCode) == true ? (ticket.StateFeeTotal * conversions.GetConversionFactor(3, ticket.ProductCode)) : null),
                    });

                  
                }


                // The returned list holds the rows in the order the query produced them, because
                // the query sets no ordering.
                var results =  reportTicketsList;
                return results;
            });
        }

    }
}
