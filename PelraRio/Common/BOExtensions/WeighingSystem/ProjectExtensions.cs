/*
 * Extension methods check, fill, patch and soft-delete Projects entities against a
 * WeighingSystemContext, and query the credit cards filed against a project. CreateFromRequest
 * sets the creation time and then runs ReplaceAllFields. ReplaceAllFields normalizes the request,
 * copies it onto the entity, resolves a post code from its text and assigns the next reference
 * number. The two card methods throw when the database version is below a fixed minimum.
 */
using PelraRio.APIModels.Request;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.EntityFrameworkCore;

namespace PelraRio.Common.BOExtensions.WeighingSystem;

public static class ProjectExtensions
{
    /// <summary>
    /// Throws on an empty name first. Then, for each foreign key that is set, one Any query checks
    /// that the referenced row exists. Supplier and haulier ids are checked against Clients, and
    /// ProjectId against Projects. It stops at the first failure, so only one error is reported.
    /// </summary>
    public static void Validate(this Projects self, WeighingSystemContext w8Ctx)
    {
        if(string.IsNullOrEmpty(self.Name))
        {
            throw new InvalidInputException("Name of the project cannot be empty");
        }
       
        if(self.ClientId != null)
        {
            if(!w8Ctx.Clients.Any(opt => opt.Id == self.ClientId))
            {
                throw new EntityValidationException($"ClientId {self.ClientId} does not exist");
            }
        }

        if(self.PriceListId != null)
        {
            if(!w8Ctx.PriceLists.Any(opt => opt.Id == self.PriceListId))
            {
                throw new EntityValidationException($"PriceListId {self.PriceListId} does not exist");
            }
        }

        if(self.PostCodeId != null)
        {
            if(!w8Ctx.PostCodes.Any(opt => opt.Id == self.PostCodeId))
            {
                throw new EntityValidationException($"PostCodeId {self.PostCodeId} does not exist");
            }
        }

        if(self.ProjectId != null)
        {
            if(!w8Ctx.Projects.Any(opt => opt.Id == self.ProjectId))
            {
                throw new EntityValidationException($"ProjectId {self.ProjectId} does not exist");
            }
        }

        if(self.ProductId != null)
        {
            if(!w8Ctx.Products.Any(opt => opt.Id == self.ProductId))
            {
                throw new EntityValidationException($"ProductId {self.ProductId} does not exist");
            }
        }

        if (self.ProjectSupplierId != null)
        {
            if (!w8Ctx.Clients.Any(opt => opt.Id == self.ProjectSupplierId))
            {
                throw new EntityValidationException($"ProjectSupplierId {self.ProjectSupplierId} does not exist");
            }
        }

        if (self.ProjectHaulierId != null)
        {
            if (!w8Ctx.Clients.Any(opt => opt.Id == self.ProjectHaulierId))
            {
                throw new EntityValidationException($"ProjectHaulierId {self.ProjectHaulierId} does not exist");
            }
        }

        if (self.ProjectTypeId != null)
        {
            if(!w8Ctx.ProjectTypes.Any(opt => opt.Id == self.ProjectTypeId))
            {
                throw new EntityValidationException($"ProjectTypeId {self.ProjectTypeId} does not exist");
            }
        }

    }

    /// <summary>
    /// Overwrites the entity from the request. The request itself is changed first, so
    /// CopyLikeFields copies the normalized values and the stored creation time.
    /// </summary>
    public static void ReplaceAllFields(this Projects self, ModifyProjectRequest request, WeighingSystemContext w8Ctx)
    {
        // An extension method can be called on a null reference, so this check replaces a later
        // failure with a clear message.
        if(self is null)
        {
             throw new NullReferenceException("Project to be modified has not been loaded");
        }

        // Putting the stored creation time onto the request keeps a caller from changing it.
        // RecordEdited falls back to now only when the request leaves it null.
        request.RecordCreated = self.RecordCreated;
        request.RecordEdited = request.RecordEdited != null ? request.RecordEdited : DateTime.UtcNow;

        // A null name becomes empty, so Validate would reject it rather than it being stored as
        // null.
        request.Name = request.Name?.Trim() ?? string.Empty;

        // A given PostCodeId takes priority over free text, because clearing the text skips the
        // lookup below.
        if (request.PostCodeId != null)
        {
            request.PostCodeText = null;
        }

        self.CopyLikeFields(request);

        // These request fields are nullable; a null falls back to now, false or zero on the
        // entity.
        self.RecordCreated = request.RecordCreated ?? DateTime.UtcNow;
        self.RecordDeleted = request.RecordDeleted ?? false;
        self.OrderedQuantity = request.OrderedQuantity ?? decimal.Zero;
        self.IncludeTransport = request.IncludeTransport ?? false;
        self.IsGeneric = request.IsGeneric ?? false;
        self.TaxExempt = request.TaxExempt ?? false; 
        self.AutoAddScheduledProducts = request.AutoAddScheduledProducts ?? false;

        // If no post code matches the text, the post code id is set to null.
        if (request.PostCodeText != null && request.PostCodeText != string.Empty)
        {
            // The int? projection makes FirstOrDefault return null when no post code row has
            // exactly this text.
            self.PostCodeId = w8Ctx.PostCodes
                .Where(postcode => postcode.PostCode == request.PostCodeText)
                .Select(pc => (int?)pc.Id).FirstOrDefault();

        }

        // A RefNo of 0 gets the next number: one above the highest among undeleted projects of the
        // same client, or of all projects when there is no client. Example: client projects
        // numbered 3 and 7 give 8; with none, FirstOrDefault gives 0, so the result is 1.
        if (self.RefNo == 0)
        {
            if (self.ClientId != null)
            {
                self.RefNo = w8Ctx.Projects
                    .Where(project => project.ClientId == self.ClientId && project.RecordDeleted == false)
                    .OrderByDescending(project => project.RefNo)
                    .Select(project => project.RefNo).FirstOrDefault() + 1;

            }
            else
            {
                self.RefNo = w8Ctx.Projects
                   .Where(project => project.RecordDeleted == false)
                   .OrderByDescending(project => project.RefNo)
                   .Select(project => project.RefNo).FirstOrDefault() + 1;
            }
        }
    }

    /// <summary>
    /// Fills and returns the same instance it was given.
    /// </summary>
    public static Projects CreateFromRequest(this Projects self, ModifyProjectRequest request, WeighingSystemContext w8Ctx)
    {
        // A new project has no stored creation time for ReplaceAllFields to keep.
        self.RecordCreated = request.RecordCreated ?? DateTime.UtcNow;
        self.ReplaceAllFields(request, w8Ctx);

        return self;
    }

    /// <summary>
    /// Applies a JSON Patch only after EntityPatch accepts every operation for the Projects type.
    /// If any is rejected, nothing is applied and LastError goes into the exception.
    /// </summary>
    public static void Patch(this Projects self, JsonPatchDocument patchDoc)
    {
        if(self is null)
        {
             throw new NullReferenceException("Project to be modified has not been loaded");
        }

        EntityPatch patcher = new EntityPatch();

        // The EntityPatch.ValidatePatchDoc will return false if any of the Patch Operations are either:
        //   -> not valid for this type
        //   -> modifies a field in the ignored list
        //   -> modifies an navigation/relationship property

        if(!patcher.ValidatePatchDoc(typeof(Projects), patchDoc))
        {
            throw new InvalidOperationException($"Patch Document contains invalid operations. Error Message -> {patcher.LastError}");
        }

        //  If we reach this point, everything is valid.  Now we just need to apply and save.
        patchDoc.ApplyTo(self);

        // ApplyTo doesn't touch any of the internal tracking fields that EF relies on, so we
        // need to update the dates and allow EF to track the modified state.

        self.RecordEdited = DateTime.UtcNow;
    }

    /// <summary>
    /// Soft delete: the row stays, flagged so that reference numbering skips it.
    /// </summary>
    public static void Delete(this Projects self)
    {
        if(self is null)
        {
            throw new NullReferenceException("Project to be modified has not been loaded");
        }

        self.RecordDeleted = true;
        self.RecordEdited = DateTime.UtcNow;
    }

    /// <summary>
    /// Builds the query without running it. It finds cards whose ProjectId is this project, leaving
    /// out deleted cards unless includeDeleted is set. Entities are untracked unless enableTracking
    /// is true, so pass true when the loaded cards will be changed and saved.
    /// </summary>
    public static IQueryable<ClientContactsCreditCards> GetCardsOnFileQuery(this Projects self, WeighingSystemContext w8Ctx, bool enableTracking = false, bool includeDeleted = false)
    {
        // Throws before any query when the database version is below the required minimum.
        if (w8Ctx.NumericDbVersion < 622040)
        {
            throw new InvalidOperationException($"Target location schema ({w8Ctx.DbVersion}) does not support project cards on file");
        }

        IQueryable<ClientContactsCreditCards> query = w8Ctx.ClientContactsCreditCards.Where(card => card.ProjectId == self.Id);

        if (!includeDeleted)
        {
            query = query.Where(card => card.RecordDeleted == false);
        }

        if (!enableTracking)
        {
            query = query.AsNoTracking();
        }

        return query;
    }

    public static ClientContactsCreditCards GetCardOnFile(this Projects self, int cardId, WeighingSystemContext w8Ctx)
    {
        if (w8Ctx.NumericDbVersion < 622040)
        {
            throw new InvalidOperationException($"Target location schema ({w8Ctx.DbVersion}) does not support project cards on file");
        }

        // Matching on both id and ProjectId means a card of another project is reported as not
        // found. Unlike GetCardsOnFileQuery, deleted cards are not filtered out.
        ClientContactsCreditCards? card = w8Ctx.ClientContactsCreditCards.FirstOrDefault(card => card.Id == cardId && card.ProjectId == self.Id);

        if (card is null)
        {
            throw new EntityNotFoundException($"Unable to locate a card on file by the id of {cardId} associated with the project {self.Id} ({self.RefNo} - {self.Name})");
        }

        return card;
    }
    
}
