using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using System.Threading.Tasks;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    ///  Controller for retrieving and removing the cards on file of a project, to be accessed by consumers 
    /// </summary>
    [ApiController]
    [Route("api/telretia/v2/{yardId}/Projects/{projectId}/cards")]
    [ApiExplorerSettings(GroupName = "General_V2")]
    [Produces("application/json")]
    public class ProjectCardsController : ControllerBase
    {
        private iW8SettingsSecurityContext _iw8Ctx;
        private TelretiaAuthorization _authSvc;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="iw8Ctx"></param>
        public ProjectCardsController(iW8SettingsSecurityContext iw8Ctx)
        {
            _iw8Ctx = iw8Ctx;
            _authSvc = new TelretiaAuthorization(iw8Ctx);
        }

        /// <summary>
        /// Gets cards on file for a given project and yard 
        /// </summary>
        /// <param name="yardId">ID of yard that the project belongs to</param>
        /// <param name="projectId">Project ID</param>
        /// <param name="showDeleted">Optional flag for showing cards that are deleted. Defaults to false</param>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<CardOnFileSlimView>), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetCardsOnFileAsync([FromRoute] int yardId, [FromRoute] int projectId, [FromQuery] bool showDeleted = false, [FromQuery] int page = 1, [FromQuery] int pageSize = 25)
        {

            // Authorization runs before any yard context is built, so an unauthorized caller never
            // reaches the yard's database. The returned result is not consulted further here.
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, yardId, true);
            SearchResultsView<CardOnFileSlimView> ret = null;

            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId, _iw8Ctx, true))
            {
                // A missing project raises EntityNotFoundException instead of returning an empty
                // list.
                var project = await w8Ctx.Projects.FirstOrDefaultAsync(client => client.Id == projectId);
                if (project == null)
                {
                    throw new EntityNotFoundException($"Unable to locate project by id {projectId}");
                }

                // The second argument is passed as false. showDeleted controls whether deleted
                // cards are included.
                var query = project.GetCardsOnFileQuery(w8Ctx, false, showDeleted);

                ret = new SearchResultsView<CardOnFileSlimView>();
                ret.MetaData = new ResultsMetaView()
                {
                    PageNumber = page,
                    PageSize = pageSize
                };
                // The count runs on the same query before paging, so TotalResults reflects every
                // matching card rather than only this page.
                ret.MetaData.TotalResults = await query.CountAsync();
                // Skip is (page - 1) * pageSize. For example, page 3 with pageSize 25 skips 50
                // cards and takes the next 25. Page and pageSize are not range-checked, so page 0
                // gives a negative skip.
                ret.Results = query.Skip((page - 1) * pageSize).Take(pageSize).Select(card => new CardOnFileSlimView(card)).ToArray();
                // RecordsReturned can be less than PageSize on the last page, and it is zero when
                // the page is past the end.
                ret.MetaData.RecordsReturned = ret.Results.Length;

            }


            return Ok(ret);
        }


        /// <summary>
        /// Returns a card on file by ID
        /// </summary>
        /// <param name="yardId">Yard that the project corresponds to</param>
        /// <param name="projectId">Project's ID</param>
        /// <param name="cardId">Card's ID</param>
        /// <returns></returns>
        [HttpGet("{cardId}")]
        [ProducesResponseType(typeof(CardOnFileView), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetCardsOnFileByIdAsync([FromRoute] int yardId, [FromRoute] int projectId, [FromRoute] int cardId)
        {
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, yardId, true);

            CardOnFileView ret = null;

            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId, _iw8Ctx, true))
            {
                var project = await w8Ctx.Projects.FirstOrDefaultAsync(client => client.Id == projectId);
                if (project == null)
                {
                    throw new EntityNotFoundException($"Unable to locate client by id {projectId}");
                }

                // The card is looked up through the project, so its lookup is scoped to this
                // project's context.
                ret = new CardOnFileView(project.GetCardOnFile(cardId, w8Ctx));
            }        

            return Ok(ret);
        }

        /// <summary>
        /// Deletes a card
        /// </summary>
        /// <param name="yardId">Yard that the project and card belong to</param>
        /// <param name="projectId">Project that the card belongs to</param>
        /// <param name="cardId">The ID of the card</param>
        /// <param name="deactivate">Optional parameter. Determines whether or not to simply deactivate an account vs deleting it from existence.</param>
        /// <returns></returns>
        [HttpDelete("{cardId}")]
        [ProducesResponseType(204)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> OnDeleteCardOnFileAsync([FromRoute] int yardId, [FromRoute] int projectId, [FromRoute] int cardId, [FromQuery] bool deactivate = true)
        {
            // This endpoint uses the synchronous Authorize rather than AuthorizeAsync, but it
            // passes the same yard and flag.
            AuthResult authResult = _authSvc.Authorize(Request, yardId, true);

            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId, _iw8Ctx, true))
            {
                var project = await w8Ctx.Projects.FirstOrDefaultAsync(client => client.Id == projectId);
                if (project == null)
                {
                    throw new EntityNotFoundException($"Unable to locate project by id {projectId}");
                }

                var cardOnFile = project.GetCardOnFile(cardId, w8Ctx);
                // Attach makes the context track the card, so changes made by DeleteAsync are
                // picked up by SaveChangesAsync below. Without it, those changes may not be
                // written.
                w8Ctx.ClientContactsCreditCards.Attach(cardOnFile);
                if (deactivate)
                {
                    // The merchant ID is the first non-deleted department with a non-blank pay
                    // merchant ID. If none exists, merchantId is null and the call behaves like
                    // the non-deactivating branch.
                    var merchantId = w8Ctx.Departments.Where(dept => dept.RecordDeleted != true && !String.IsNullOrWhiteSpace(dept.TelreTiaPayMerchantID)).Select(dept => dept.TelreTiaPayMerchantID).FirstOrDefault();
                    await cardOnFile.DeleteAsync(merchantId);
                }
                else
                {
                    // With deactivate false, no merchant ID is passed. The default for deactivate
                    // is true, so a plain DELETE takes the merchant branch.
                    await cardOnFile.DeleteAsync(null);
                }

                // Nothing is persisted until this call, so a failure in DeleteAsync leaves the
                // database unchanged.
                await w8Ctx.SaveChangesAsync();
            }


            return NoContent();
        }
    }

}
