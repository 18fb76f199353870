using PelraRio.SQL.Databases.WeighingSystem;
using Microsoft.EntityFrameworkCore;
using System;
using Microsoft.AspNetCore.JsonPatch;
using System.Linq.Expressions;
using PelraRio.Common.Utilities;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.APIModels.Request;

namespace PelraRio.Common.BOExtensions.Managers
{
    /// <summary>
    /// Manages the PriceList Entity
    /// </summary>
    public class PriceListManager
    {  
        /// <summary>
        /// Every query and save in this manager goes through this one context, so the context
        /// decides the transaction scope.
        /// </summary>
        private readonly WeighingSystemContext _ctx = null!;
        public PriceLists PriceList { get; set; } = null!;
        /// <summary>
        /// ErrorStatusCode and LastError hold an HTTP-style code and message for the last failing
        /// Load, DeleteEntity or PatchEntity call; the other methods throw instead.
        /// </summary>
        public int? ErrorStatusCode { get; private set; } = null!;
        public string? LastError { get; private set; } = null!;

        public PriceListManager(WeighingSystemContext ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// A failed load does not throw here; check ErrorStatusCode afterwards, because PriceList
        /// stays null.
        /// </summary>
        public PriceListManager(WeighingSystemContext ctx, int priceListId)
        {
            _ctx = ctx;
            Load(priceListId);
        }


        /// <summary>
        /// Fills in audit fields and RefNo before validation, so a new list always gets a reference
        /// number.
        /// </summary>
        private void SetEntityDefaults()
        {
            PriceList.RecordCreated = PriceList.RecordCreated == DateTime.MinValue ? DateTime.UtcNow : PriceList.RecordCreated;
            // RecordEdited defaults to RecordCreated only when unset, so an edit time set by
            // PutEntity is kept.
            PriceList.RecordEdited = PriceList.RecordEdited == DateTime.MinValue ? PriceList.RecordCreated : PriceList.RecordEdited;
            PriceList.RecordDeleted = PriceList.RecordDeleted ?? false;

            // RefNo 0 means unset: the next value is the highest RefNo among non-deleted lists of
            // every company plus one, or 1 when none exist. For example, live RefNos 3 and 7 give
            // 8. Two concurrent creates can both read 7 and pick 8, and the uniqueness check in
            // ValidateEntity is where that collision is caught.
            if (PriceList.RefNo == 0)
            {
                PriceList.RefNo = _ctx.PriceLists.Any(priceList => priceList.RecordDeleted == false) ?
                    _ctx.PriceLists.Where(opt => opt.RecordDeleted == false).Max(opt => opt.RefNo) + 1 :
                    1;
            }
        }




        /// <summary>
        /// Validates the header first, then each detail row, stopping at the first failure with an
        /// exception.
        /// </summary>
        private void Validate()
        {
            ValidateEntity(PriceList);
            foreach (var detail in PriceList.PriceListDetails)
            {
                ValidateDetail(detail);
            }
        }


        /// <summary>
        /// Validation for Price List Entity
        /// </summary>
        /// <param name="priceList">Price List entity</param>
        /// <exception cref="Exception">Returns exception if the PriceList fails validation</exception>
        public void ValidateEntity(PriceLists priceList)
        {
            if (string.IsNullOrEmpty(priceList.Name))
            {
                throw new Exception($"{nameof(PriceList)}.{nameof(PriceList.Name)} is a required field");
            }
            if (!_ctx.Companies.Any(opt => opt.Id == priceList.CompanyId))
            {
                throw new Exception($"{nameof(PriceList)}.{nameof(PriceList.CompanyId)} {priceList.CompanyId} is not valid");
            }
            // An existing list must not be counted as clashing with itself, so its own Id is left
            // out of the RefNo uniqueness check.
            if (priceList.Id != 0)
            {
                if (_ctx.PriceLists.Any(opt => opt.CompanyId == priceList.CompanyId &&
                                                    opt.RefNo == priceList.RefNo &&
                                                    opt.RecordDeleted == false &&
                                                    opt.Id != priceList.Id)
                        )
                {
                    throw new Exception($"PriceList.RefNo {priceList.RefNo} is not unique to CompanyId {priceList.CompanyId}");
                }
            }
            else if (_ctx.PriceLists.Any(opt => opt.CompanyId == priceList.CompanyId &&
                                                        opt.RefNo == priceList.RefNo &&
                                                        opt.RecordDeleted == false)
                    )
            {
                throw new Exception($"PriceList.RefNo {priceList.RefNo} is not unique to CompanyId {priceList.CompanyId}");
            }


        }


        /// <summary>
        /// Loads the PriceList from the database
        /// </summary>
        /// <param name="priceListId">Identifier of the PriceListId</param>
        public bool Load(int priceListId)
        {
            if (_ctx == null)
            {
                ErrorStatusCode = 500;
                LastError = "WeighingSystemContext is null";
                return false;
            }

            // The list is loaded with no tracking so Save can attach it later without clashing
            // with an instance this context already tracks.
            var list = _ctx.PriceLists.Include(opt => opt.PriceListDetails)
                                        .AsNoTracking()
                                        .FirstOrDefault(opt => opt.Id == priceListId);
            if (list == null)
            {
                ErrorStatusCode = 404;
                LastError = "Unable to locate entity";
                return false;
            }
            PriceList = list;
            return true;
        }

        /// <summary>
        /// Loads the PriceList entity with the provided data to be saved to the database
        /// </summary>
        /// <param name="priceList">PriceList entity</param>
        public void New(ModifyPriceListRequest priceList)
        {
            // Header fields are copied before SetEntityDefaults, so a RefNo given in the request
            // is kept and only a missing one is generated.
            PriceList = new PriceLists();
            PriceList.CopyLikeFields(priceList);
            SetEntityDefaults();
            // Details come after the header because MapDetailReferenceNumbers reads
            // PriceList.CompanyId.
            if (priceList.Details != null)
            {
                foreach (var detail in priceList.Details)
                {
                    AddDetail(detail);
                }
            }
        }

        /// <summary>
        /// Loads the PriceList entity to be saved to the database
        /// </summary>
        /// <param name="priceList">PriceList entity</param>
        public void New(PriceLists priceList)
        {
            PriceList = priceList;
            SetEntityDefaults();
        }

        /// <summary>
        /// Deletes PriceList
        /// </summary>
        public bool DeleteEntity()
        {

            // DeleteEntity is a soft delete: it only sets the flag, and nothing is written until
            // Save is called.
            if (PriceList == null)
            {
                ErrorStatusCode = 500;
                LastError = "Entity not loaded";
                return false;
            }

            //Delete the Pricelist Entity
            PriceList.RecordDeleted = true;

            return true;
        }

        /// <summary>
        /// Patches the PriceList
        /// </summary>
        /// <param name="patchDoc">JsonPatchDocument in the form "/property" with the request body being the value</param>
        public bool PatchEntity(JsonPatchDocument patchDoc)
        {
            if (PriceList == null)
            {
                ErrorStatusCode = 500;
                LastError = "EntityNotFound";
                return false;
            }

            // The patch is checked against PriceLists before it is applied, so an invalid path
            // leaves the entity unchanged.
            EntityPatch entityPatch = new EntityPatch();
            //Validate the PatchDocument
            if (!entityPatch.ValidatePatchDoc(typeof(PriceLists), patchDoc))
            {
                ErrorStatusCode = 400;
                LastError = entityPatch.LastError;
                return false;
            }

            patchDoc.ApplyTo(PriceList);
            PriceList.RecordEdited = DateTime.UtcNow;

            return true;
        }


        /// <summary>
        /// Replaces the PriceList
        /// </summary>
        /// <param name="request">Request data to update the Price List</param>
        public bool PutEntity(ModifyPriceListRequest request)
        {

            //No validations, fail at the database and let exceptions be thrown
            PriceList.RecordEdited = request.RecordEdited ?? DateTime.UtcNow;
            // A null RefNo in the request keeps the current value instead of clearing it.
            PriceList.RefNo = request.RefNo ?? PriceList.RefNo;
            PriceList.Name = request.Name;
            PriceList.CompanyId = request.CompanyId;
            PriceList.ValidFromDate = request.ValidFromDate;
            PriceList.ValidToDate = request.ValidToDate;
            PriceList.ValidFromTime = request.ValidFromTime;
            PriceList.ValidToTime = request.ValidToTime;
            PriceList.ValidDays = request.ValidDays;
            PriceList.Remarks = request.Remarks;

            SetEntityDefaults();

            //Add/Update details
            if (request.Details != null)
            {
                foreach (var detail in request.Details)
                {
                    // Detail rows without an Id are added as new; rows with an Id must already
                    // belong to this list, or PutDetail throws KeyNotFoundException. Rows left out
                    // of the request are kept, not deleted.
                    if (detail.Id == null)
                        AddDetail(detail);
                    else
                        PutDetail((int)detail.Id, detail);
                }
            }

            return true;
        }

        /// <summary>
        /// Turns product group and product reference numbers into Ids within the list's company.
        /// The lookup throws when more than one row matches, and an Id of 0 means nothing matched.
        /// A RefNo, when given, overwrites any Id the request already carries.
        /// </summary>
        public ModifyPriceListDetailsRequest MapDetailReferenceNumbers(ModifyPriceListDetailsRequest detailRequest)
        {
            if (detailRequest.ProductGroupRefNo != null)
            {
                try 
                {
                    detailRequest.ProductGroupId = _ctx.ProductGroups.Where(opt => opt.RefNo == detailRequest.ProductGroupRefNo
                                                                    && opt.CompanyId == PriceList.CompanyId)
                                                                .Select(opt => opt.Id)
                                                                .SingleOrDefault();
                }
                catch (Exception)
                {
                    throw new Exception($"PriceListdetailRequest.ProductGroupRefNo {detailRequest.ProductGroupRefNo} is not unique to PriceList.CompanyId {PriceList.CompanyId}. Please use ProductGroupId to complete request");
                }

                if (detailRequest.ProductGroupId == 0) throw new Exception($"PriceListdetailRequest.ProductGroupRefNo {detailRequest.ProductGroupRefNo} does not exist for PriceList.CompanyId {PriceList.CompanyId}");
                
            }

            if (detailRequest.ProductRefNo != null)
            {

                try
                {
                   detailRequest.ProductId = _ctx.Products.Where(opt => opt.RefNo == detailRequest.ProductRefNo
                                                                    && opt.CompanyId == PriceList.CompanyId)
                                                                .Select(opt => opt.Id)
                                                                .SingleOrDefault();
                }
                catch (Exception)
                {
                    throw new Exception($"PriceListdetailRequest.ProductRefNo {detailRequest.ProductRefNo} is not unique to PriceList.CompanyId {PriceList.CompanyId}. Please use ProductId to complete request");
                }

                if (detailRequest.ProductId == 0) throw new Exception($"PriceListdetailRequest.ProductRefNo {detailRequest.ProductRefNo} does not exist for PriceList.CompanyId {PriceList.CompanyId}");
                

            }
            return detailRequest;
        }

        /// <summary>
        /// Each Id is only checked for existence; it is not checked against the list's company.
        /// </summary>
        public void ValidateDetail(PriceListDetails detail)
        {
            if (detail.DepartmentId != null)
            {
                if (!_ctx.Departments.Any(opt => opt.Id == detail.DepartmentId))
                {
                    throw new Exception($"{nameof(PriceListDetails)}.{nameof(PriceListDetails.DepartmentId)} {detail.DepartmentId} does not exist");
                }
            }
            
            if (detail.ProductGroupId != null)
            {
                if (!_ctx.ProductGroups.Any(opt => opt.Id == detail.ProductGroupId))
                {
                    throw new Exception($"{nameof(PriceListDetails)}.{nameof(PriceListDetails.ProductGroupId)} {detail.ProductGroupId}");
                }
            }

            if (detail.ProductId != null)
            {
                if (!_ctx.Products.Any(opt => opt.Id == detail.ProductId))
                {
                    throw new Exception($"{nameof(PriceListDetails)}.{nameof(PriceListDetails.ProductId)} {detail.ProductId}");
                }
            }
        }


        /// <summary>
        /// Adds a Detail to the Price List
        /// </summary>
        /// <param name="detail">Request data to create a Price Listd Detail</param>
        public bool AddDetail(ModifyPriceListDetailsRequest detail)
        {
            // Reference numbers are resolved before copying, so the detail entity gets the Ids
            // that were looked up.
            detail = MapDetailReferenceNumbers(detail);
            PriceListDetails detailEntity = new PriceListDetails();
            detailEntity.CopyLikeFields(detail);
            // Missing audit fields get the same defaults PutDetail gives, so a new row is live.
            detailEntity.RecordCreated = detail.RecordCreated ?? DateTime.UtcNow;
            detailEntity.RecordEdited = detail.RecordEdited ?? detailEntity.RecordCreated;
            detailEntity.RecordDeleted = detail.RecordDeleted ?? false;
            return AddDetail(detailEntity);
        }

        /// <summary>
        /// Adds a PriceListDetail to the Price List
        /// </summary>
        /// <param name="detail">PriceListDetail</param>
        public bool AddDetail(PriceListDetails detail)
        {
            // The row is only added to the collection; Save later decides whether it is inserted
            // or updated.
            PriceList.PriceListDetails.Add(detail);
            return true;
        }

        /// <summary>
        /// Deletes a detail in the Price List
        /// </summary>
        /// <param name="detailId">Identifier of Price List Detail</param>
        /// <returns> true if delete is successful</returns>
        /// <exception cref="KeyNotFoundException">throws an exception if the detail id is not found for this entity</exception>
        public bool DeleteDetail(int detailId)
        {
            //Check if the detail exists
            var detail = PriceList.PriceListDetails?.SingleOrDefault(opt => opt.Id == detailId);
            if (detail == null) throw new KeyNotFoundException($"PriceListDetail.Id {detailId} does not exist for PriceListId {PriceList.Id}");
            //Update detail to deleted
            detail.RecordDeleted = true;
            detail.RecordEdited = DateTime.UtcNow;
            return true;
        }

        /// <summary>
        /// Replaces a Detail in the Price List
        /// </summary>
        /// <param name="detailId">Price List detail identifier</param>
        /// <param name="detailRequest">Request data to Update a Price List Detail</param>
        /// <exception cref="KeyNotFoundException">throws an exception if the detail id is not found for this entity</exception>
        public bool PutDetail(int detailId, ModifyPriceListDetailsRequest detailRequest)
        {
            //Check if the detail exists
            var detail = PriceList.PriceListDetails?.SingleOrDefault(opt => opt.Id == detailId);
            if (detail == null) throw new KeyNotFoundException($"PriceListDetail.Id {detailId} does not exist for PriceListId {PriceList.Id}");

            //Set recordCreated if needed
            detailRequest.Id = detail.Id;
            // A missing RecordCreated keeps the stored value, so a replace does not wipe the
            // creation time.
            detailRequest.RecordCreated = detailRequest.RecordCreated ?? detail.RecordCreated;
            detailRequest.RecordEdited = detailRequest.RecordEdited ?? DateTime.UtcNow;

            detailRequest = MapDetailReferenceNumbers(detailRequest);


            //Update the values
            detail.RecordEdited = (DateTime)detailRequest.RecordEdited;
            // A null RecordDeleted restores the row, so a put on a deleted detail makes it live
            // again.
            detail.RecordDeleted = detailRequest.RecordDeleted ?? false;
            detail.DepartmentId = detailRequest.DepartmentId;
            detail.ProductGroupId = detailRequest.ProductGroupId;
            detail.ProductId = detailRequest.ProductId;
            detail.Type = detailRequest.Type;
            detail.Value = detailRequest.Value;
            detail.Correction = detailRequest.Correction;
            detail.Remarks = detailRequest.Remarks;
            detail.CostPrice = detailRequest.CostPrice;

            return true;
        }


        /// <summary>
        /// Patches a Detail in a Price List
        /// </summary>
        /// <param name="detailId">Price List detail identifier</param>
        /// <param name="patchDoc">JsonPatchDocument in the form "/propertyName" with the request body being the value</param>
        /// <exception cref="KeyNotFoundException">throws an exception if the detail id is not found for this entity</exception>
        /// <exception cref="InvalidOperationException">throws an exception if the patch fails validation</exception>
        public bool PatchDetail(int detailId, JsonPatchDocument patchDoc)
        {
            //Check if the detail exists
            var detail = PriceList.PriceListDetails?.SingleOrDefault(opt => opt.Id == detailId);
            if (detail == null) throw new KeyNotFoundException($"PriceListDetail.Id {detailId} does not exist for PriceListId {PriceList.Id}");

            //Validate the PatchDocument
            EntityPatch entityPatch = new EntityPatch();
            // The patch is applied to a request copy, not to the entity, so a patch that fails
            // validation or has a bad reference number never touches the detail.
            ModifyPriceListDetailsRequest patchTest = new ModifyPriceListDetailsRequest();
            patchTest.CopyLikeFields(detail);
            if (!entityPatch.ValidatePatchDoc(typeof(ModifyPriceListDetailsRequest), patchDoc))
                throw new InvalidOperationException(entityPatch.LastError);

            //Apply the patch
            patchDoc.ApplyTo(patchTest);

            // The return value is not needed; the Ids are written into patchTest itself.
            MapDetailReferenceNumbers(patchTest); //Will throw an error if the RefNo is invalid

            //Update the Price List Entity
            detail.CopyLikeFields(patchTest);

            return true;
        }

        /// <summary>
        /// Saves the Price List Entity to the database
        /// </summary>
        /// <param name="authResult">authResult required for audit purposes, if using for integration set AuthorizationType to ApiKey or Disable Auditing</param>
        /// <param name="iw8LocationId">iw8LocationId can be included if saving a location other than ixdeRo, such as Stone</param>
        public bool Save(AuthResult authResult = null!, int? iw8LocationId = null)
        {
            // Validate throws before anything is attached, so a failing list leaves the context
            // unchanged.
            Validate();
            if (PriceList.Id == 0)
            {
                // For a new list, every detail is queued for insert along with it, and EF Core
                // fills in PriceListId through the relationship.
                _ctx.PriceLists.Add(PriceList);
                if (PriceList.PriceListDetails != null)
                {
                    foreach (var detail in PriceList.PriceListDetails)
                    {
                        _ctx.PriceListDetails.Add(detail);
                    }
                }
            }
            else
            {
                // An existing list is attached and marked Modified, so every column is written,
                // not only the changed ones.
                _ctx.PriceLists.Attach(PriceList);
                _ctx.Entry(PriceList).State = EntityState.Modified;

                if (PriceList.PriceListDetails != null)
                {
                    foreach (var detail in PriceList.PriceListDetails)
                    {
                        // Detail Ids of 0 or below are new rows and are linked to this list before
                        // being inserted.
                        if (detail.Id <= 0)
                        {
                            detail.PriceListId = PriceList.Id;
                            _ctx.PriceListDetails.Add(detail);
                        }
                        else
                        {
                            _ctx.PriceListDetails.Attach(detail);
                            _ctx.Entry(detail).State = EntityState.Modified;
                        }

                    }
                }

            }

            // A null authResult skips auditing; otherwise the audited SaveChanges overload records
            // the change, with an optional location id.
            if (authResult == null)
                _ctx.SaveChanges();
            else
                _ctx.SaveChanges(authResult, iw8LocationId);
            return true;
        }

    }
}
