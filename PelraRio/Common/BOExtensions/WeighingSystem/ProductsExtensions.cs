/*
 * Validates, edits, creates and soft-deletes Products records against a WeighingSystemContext.
 * CreateFromRequest first fills gaps in the request (timestamps, a RefNo, defaults and the product
 * group), then copies it onto the entity through ReplaceAllFields, so creation and full updates
 * share one mapping. Validate checks the units and that RefNo is unique among active products.
 * Patch applies a JSON Patch once EntityPatch accepts it. Delete only sets a flag, and none of
 * these methods save to the context.
 */
using Microsoft.AspNetCore.JsonPatch;
using PelraRio.APIModels.Request;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Data;
using System.Linq;

namespace PelraRio.Common.BOExtensions.WeighingSystem
{
    public static class ProductsExtensions
    {
        public static void Validate(this Products self, WeighingSystemContext w8Ctx)
        {
            // An extension method can be called on a null reference, so this check gives a clear
            // message instead of a later failure.
            if (self == null)
            {
                throw new NullReferenceException("Product is null");
            }

            if (!w8Ctx.Units.Any(opt => opt.Id == self.UnitId))
            {
                throw new EntityValidationException($"UnitId {self.UnitId} is not a valid value");
            }

            // Unit2Id is optional, and 0 is treated the same as null.
            if (self.Unit2Id != null && self.Unit2Id != 0 && !w8Ctx.Units.Any(opt => opt.Id == self.Unit2Id.Value))
            {
                throw new EntityValidationException($"Unit2Id {self.Unit2Id} is not a valid value");
            }

            if (self.RefNo == 0)
            {
                // CreateFromRequest replaces a RefNo of 0 with a generated number, so this check
                // mainly catches direct edits.
                throw new EntityValidationException("RefNo is not set");
            }

            // An existing product (Id above 0) is left out of its own duplicate check, so
            // re-saving it passes. A new product must not share its RefNo with any active product.
            if (self.Id > 0)
            {
                if (w8Ctx.Products.Any(prod => (prod.RefNo == self.RefNo) && prod.RecordDeleted != true && prod.Id != self.Id))
                {
                    throw new EntityValidationException($"Active product with the RefNo {self.RefNo} already exists");
                }
            }
            else
            {
                if (w8Ctx.Products.Any(prod => (prod.RefNo == self.RefNo) && prod.RecordDeleted != true))
                {
                    throw new EntityValidationException($"Active product with the RefNo {self.RefNo} already exists");
                }
            }
        }

        public static void Patch(this Products self, JsonPatchDocument patchDoc)
        {
            var patch = new EntityPatch();

            if (!patch.ValidatePatchDoc(typeof(Products), patchDoc))
            {
                // EntityPatch reports the failure reason through LastError, which becomes the
                // exception message.
                throw new InvalidOperationException(patch.LastError);
            }

            patchDoc.ApplyTo(self);
            // Set after ApplyTo, so any RecordEdited value in the patch is overwritten.
            self.RecordEdited = DateTime.UtcNow;
        }

        /// <summary>
        /// Overwrites every listed field, so a field left null in the request clears a nullable
        /// column or takes a fixed default such as Direction 3, ProductGroupId 1 or PrintTicket
        /// true. CompanyId and Exportable keep their current values when the request leaves them
        /// null, and RecordCreated is not touched.
        /// </summary>
        public static void ReplaceAllFields(this Products self, ModifyProductRequest request)
        {
            self.RefNo = request.RefNo;
            // Only an explicit true marks the product deleted; null or false keeps it active.
            self.RecordDeleted = request.RecordDeleted == true;
            self.RecordEdited = DateTime.UtcNow;
            self.Name = request.Name;
            self.Category = request.Category;
            self.CompanyId = request.CompanyId ?? self.CompanyId;
            self.ProductGroupId = request.ProductGroupId ?? 1;
            self.ProductTypeId = request.ProductTypeId ?? 1;
            self.UnitId = request.UnitId;
            self.Unit2Id = request.Unit2Id;
            self.UnitPrice = request.UnitPrice;
            self.MinTotalPrice = request.MinTotalPrice ?? 0;
            self.M3price = request.M3price;
            self.VolumeFactor = request.VolumeFactor;
            self.CostPrice = request.CostPrice;
            self.Vatpercent = request.Vatpercent ?? 0;
            self.Direction = request.Direction ?? 3;
            self.TaxExcise = request.TaxExcise ?? 0;
            self.CalcFormulaId = request.CalcFormulaId ?? 0;
            self.Printer = request.Printer;
            self.LastBackup = request.LastBackup;
            self.AccountNo = request.AccountNo;
            self.UseCarRef = request.UseCarRef ?? false;
            self.ValidFromDate = request.ValidFromDate;
            self.ValidToDate = request.ValidToDate;
            self.ValidFromTime = request.ValidFromTime;
            self.ValidToTime = request.ValidToTime;
            self.ValidDays = request.ValidDays;
            self.AddProduct = request.AddProduct ?? false;
            self.IncludeProduct = request.IncludeProduct ?? false;
            self.AutoAddProduct = request.AutoAddProduct ?? false;
            self.TransportCode = request.TransportCode;
            self.UseWholesale = request.UseWholesale ?? false;
            self.PriceThreshold = request.PriceThreshold ?? 0;
            self.AdjustPriceByAmount = request.AdjustPriceByAmount;
            self.Qbcogsaccount = request.Qbcogsaccount;
            self.QbincomeAccount = request.QbincomeAccount;
            self.QbassetAccount = request.QbassetAccount;
            self.Remarks = request.Remarks;
            self.CostUnitPrice = request.CostUnitPrice ?? 0;
            self.Recipe = request.Recipe;
            self.HumidityPercent = request.HumidityPercent ?? 0;
            self.ImpuritiesPercent = request.ImpuritiesPercent ?? 0;
            self.Exportable = request.Exportable ?? self.Exportable;
            self.ProductImagePath = request.ProductImagePath;
            self.ProductImage = request.ProductImage;
            self.InventoryAmount = request.InventoryAmount;
            self.AverageCost = request.AverageCost;
            self.AveragePrice = request.AveragePrice;
            self.EnableVin = request.EnableVin ?? false;
            self.AutoAddBySchedule = request.AutoAddBySchedule ?? false;
            self.PriceOnSecondUnit = request.PriceOnSecondUnit ?? false;
            self.InventoryProduct = request.InventoryProduct ?? false;
            self.PrintTicket = request.PrintTicket ?? true;
            self.LbsperBushel = request.LbsperBushel ?? 0;
            self.BaseMoisture = request.BaseMoisture ?? 0;
            self.ShrinkFactor = request.ShrinkFactor ?? 0;
            self.WasteCode = request.WasteCode;
            self.Code = request.Code;
            self.Cemark = request.Cemark;
            self.TaxExempt = request.TaxExempt ?? false;
        }

        public static Products CreateFromRequest(this Products self, ModifyProductRequest request, WeighingSystemContext w8Ctx)
        {
            // A timestamp equal to DateTime.MinValue is treated as unset and replaced with the
            // current UTC time.
            request.RecordCreated = (request.RecordCreated == DateTime.MinValue) ? DateTime.UtcNow : request.RecordCreated;
            request.RecordEdited = (request.RecordEdited == DateTime.MinValue) ? DateTime.UtcNow : request.RecordEdited;
            request.RecordDeleted = false;

            if (request.RefNo != 0)
            {
                // A clash here throws InvalidConstraintException, while Validate throws
                // EntityValidationException for the same clash.
                if (w8Ctx.Products.Any(opt => opt.RecordDeleted == false && opt.RefNo == request.RefNo))
                {
                    throw new InvalidConstraintException($"Product refNo {request.RefNo} already exists");
                }
            }
            else
            {
                // New RefNo is the highest active RefNo + 1, e.g. 41 when the top one is 40. Two
                // concurrent creates can pick the same number. When no active product exists, the
                // new RefNo is 1.
                request.RefNo = w8Ctx.Products.Where(opt => opt.RecordDeleted == false)
                    .OrderByDescending(opt => opt.RefNo).Select(opt => opt.RefNo).FirstOrDefault() + 1;
            }

            // Defaults are written into the request, so the caller sees the filled-in values.
            // CompanyId must be set before the group lookup below, which filters on it.
            request.CompanyId = request.CompanyId ?? 1;
            request.MinTotalPrice = request.MinTotalPrice ?? 0;
            request.Direction = request.Direction ?? 3;
            request.CalcFormulaId = request.CalcFormulaId ?? 0;
            request.TaxExcise = request.TaxExcise ?? 0;
            request.PriceThreshold = request.PriceThreshold ?? 0;
            request.HumidityPercent = request.HumidityPercent ?? 0;
            request.ImpuritiesPercent = request.ImpuritiesPercent ?? 0;
            request.BaseMoisture = request.BaseMoisture ?? 0;
            request.LbsperBushel = request.LbsperBushel ?? 0;
            request.ShrinkFactor = request.ShrinkFactor ?? 0;
            request.Vatpercent = request.Vatpercent ?? 0;
            request.CostUnitPrice = request.CostUnitPrice ?? 0;
            request.ProductTypeId = request.ProductTypeId ?? 1;
            request.TaxExempt = request.TaxExempt ?? false;

            // An explicit ProductGroupId wins and the group RefNo is cleared. Otherwise the RefNo
            // is resolved within the company, and Single throws unless exactly one active group
            // matches. With neither given, the group defaults to 1.
            if (request.ProductGroupId != null)
            {
                request.ProductGroupRefNo = null;
            }
            else
            {
                if (request.ProductGroupRefNo != null)
                {
                    request.ProductGroupId = w8Ctx.ProductGroups
                       .Where(group => group.RefNo == request.ProductGroupRefNo && group.RecordDeleted == false && group.CompanyId == request.CompanyId)
                       .Select(group => group.Id).Single();
                }
                else
                {
                    request.ProductGroupId = 1;
                }
            }

            // ReplaceAllFields stamps RecordEdited with the current time and never copies
            // RecordCreated, so the creation time is copied separately afterwards.
            self.ReplaceAllFields(request);
            self.RecordCreated = request.RecordCreated;

            return self;
        }

        public static void Delete(this Products self)
        {
            // The row stays in the table, but the active-only RefNo checks above stop counting it,
            // so its RefNo can be used again.
            self.RecordDeleted = true;
            self.RecordEdited = DateTime.UtcNow;
        }
    }
}
