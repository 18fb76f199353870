using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using Microsoft.EntityFrameworkCore;

namespace PelraRio.Controllers.Torrinix
{
    [FormatFilter]
    [Route("api/torrinix/v1/tickets")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class TorrinixTicketsController : Controller
    {

        public TorrinixTicketsController()
        {
        }
        // Left out of the build (see README): GetTickets and PostOrders read another weighing model
        // (Dispatch, Commodities, Locations, Orders.Environment); PutTicket stands fuller in .Update.
#if TORRINIX_FOREIGN_MODEL
        [HttpGet("{yardid}", Name = "GetTickets")]
        public async Task<IActionResult> GetTickets(int yardid, [FromQuery] string regno, [FromQuery] int[] status, [FromQuery] int ticket, [FromQuery] DateTime startDate, [FromQuery] DateTime endDate, [FromQuery] DateTime editedDate)
        {
           
            using (WeighingSystemContext _curWeightContext = new DBAccess().GetContext(yardid))
            {
                var tickets = await (from q1 in _curWeightContext.Orders
                                     where q1.RecordDeleted == false
                                     join q2 in  _curWeightContext.OrderLines on q1.Id equals q2.OrderId into q2_join
                                     from q2 in q2_join.DefaultIfEmpty()
                                     join q3 in _curWeightContext.Dispatch on q2.DispatchId equals q3.Id into q3_join
                                     from q3 in q3_join.DefaultIfEmpty()
                                     join q4 in _curWeightContext.Locations on q1.HaulierId equals q4.Id into q4_join
                                     from q4 in q4_join.DefaultIfEmpty()
                                     join q5 in _curWeightContext.Locations on q1.MillLocation equals q5.Id into q5_join
                                     from q5 in q5_join.DefaultIfEmpty()
                                     join q6 in _curWeightContext.Commodities on q2.CommodityId equals q6.Id into q6_join
                                     from q6 in q6_join.DefaultIfEmpty()
                                     join q7 in _curWeightContext.Locations on q2.SourceLocationId equals q7.Id into q7_join
                                     from q7 in q7_join.DefaultIfEmpty()
                                     join q8 in _curWeightContext.Locations on q3.DestinationLocationId equals q8.Id into q8_join
                                     from q8 in q8_join.DefaultIfEmpty()
                                     join q9 in _curWeightContext.OrderLineMedia on q2.Id equals q9.OrderLineId into q9_join
                                     from q9 in q9_join.DefaultIfEmpty()
                                     orderby q1.Id descending
                                     select new
                                     {
                                         q1.Id,
                                         q1.EditExpiryDate,
                                         q1.EditDate,
                                         q1.RecordDeleted,
                                         q1.Status,
                                         q1.HaulierId,
                                         Haulier = (string)q4.Name,
                                         q1.MillLocation,
                                         MillLocationName = (string)q5.Name,
                                         q1.ExportCountry,
                                         q1.ImportCountry,
                                         q1.LicensePlate,
                                         q1.ExportApprovalNumber,
                                         OrderLines = (from q2_child in q2_join
                                                       where
                                                           q1.Id == q2_child.OrderId
                                                       select new
                                                       {
                                                           q2_child.Id,
                                                           q2_child.CommodityId,
                                                           Commodity = new
                                                           {
                                                               q6.Description,
                                                           },
                                                           q2_child.SourceLocationId,
                                                           Source = new
                                                           {
                                                               q7.Name,
                                                           },
                                                           Dispatch = new
                                                           {
                                                               q3.Description,
                                                               q3.DestinationLocationId,
                                                               Destination = new
                                                               {
                                                                   q8.Name,
                                                               }
                                                           },
                                                           OrderLineMedia = (from q9_child in q9_join
                                                                             where
                                                                                 q2_child.Id == q9_child.OrderLineId
                                                                             select new
                                                                             {
                                                                                 q9_child.Id,
                                                                                 q9_child.Reading,
                                                                                 q9_child.MediaConfigurationId
                                                                             }).ToList(),
                                                           q2_child.ProductWeight,
                                                           q2_child.ProductWeightMetricId,
                                                           q2_child.Mc,
                                                           q2_child.McMetricId,
                                                           q2_child.FFA,
                                                           q2_child.FFAMetricId,
                                                           q2_child.Score,
                                                           q2_child.ScoreMetricId,
                                                           q2_child.OrganicAttributes,
                                                           q2_child.DerogationAttributes,
                                                           q2_child.FfaPenalty,
                                                           q2_child.FfaPenaltyMetricId,
                                                           q2_child.Rsp,
                                                           q2_child.OrderId
                                                       }).ToList(),
                                         q1.LastModifiedDate,
                                     })
                                     .Where(m => m.EditDate > editedDate )
                                     .ToListAsync();

                string aStatus = "";
                if (status is not null && status.Length > 0) 
                {
                    if (status.Length == 1) 
                    {
                        switch (status[0] )
                        {
                            case 5:
                                aStatus="Complete";
                                break;

                            case 6:
                                aStatus = "Dispatching";
                                break;

                            case 7:
                                aStatus = "UnitToBeVerified";
                                break;

                            default:
                                break;
                        }

                        tickets = tickets.Where(m => m.Status.ToString().Contains(aStatus)).ToList();
                    }
                    
                }
              
                if (regno is not null && regno.Length>0) 
                {
                    tickets = tickets.Where(m => m.LicensePlate == regno).ToList();
                }
                if (ticket > 0)
                {
                    tickets = tickets.Where(m => m.Id == ticket).ToList();
                }
                tickets = tickets.Take(10).ToList();
                return Ok(new { data = tickets });
               
            }

        }

        [HttpPost("{yardid}")]
        public async Task<IActionResult> PostOrders([FromRoute] int yardid, [FromBody] Orders orders)
        {
            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {
                orders.Environment = "Production";
                _context.Orders.Add(orders);
                await _context.SaveChangesAsync();
                var orderLines = _context.OrderLines.Where(o => o.OrderId == orders.Id).ToList();
                return Ok(new {data = orders,dataLines=orderLines });
            }

                
        }

    
        [HttpPut("{yardid}")]
        public async Task<IActionResult> PutTicket([FromRoute] int yardid, [FromBody] Orders order)
        {
            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {
                _context.Orders.Update(order);
                await _context.SaveChangesAsync();
                return Ok(new { message = "updated" });
            }
        }
#endif

        [HttpDelete("{yardid}")]
        public async Task<IActionResult> DeleteAll(int yardid)
        {
            if (yardid == 0)
            {
                return BadRequest();
            }
            using (var _curWeightContext = new DBAccess().GetContext(yardid))
            {
                var orders = _curWeightContext.Orders.ToList();
                var orderLines = _curWeightContext.OrderLines.ToList();
                var medias = _curWeightContext.OrderLineMedia.ToList();

                foreach (var media in medias) 
                {
                    media.RecordDeleted = true;
                }

                foreach (var ol in orderLines ) 
                {
                    ol.RecordDeleted = true;
                }
                foreach (var order in orders)
                {
                    order.RecordDeleted = true;
                }

                _curWeightContext.SaveChanges();
                
            }
            return Ok();
        }
        [HttpDelete("{yardid}/{id}")]
        public async Task<IActionResult> Delete(int yardid, int id)
        {
            if (yardid == 0)
            {
                return BadRequest();
            }
            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {
                var orders = await _context.Orders.SingleOrDefaultAsync(m => m.Id == id);
                if (orders == null)
                {
                    return NotFound();
                }
                orders.RecordDeleted = true;
                _context.Orders.Update(orders);
                await _context.SaveChangesAsync();
                return Ok(orders);
            }
        }
    }
}
