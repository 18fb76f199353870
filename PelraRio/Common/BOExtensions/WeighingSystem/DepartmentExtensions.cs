/*
 * Extension methods on the Departments entity that compute card and ACH processing fees, summarise
 * the card fee setup, and support creating, replacing, patching, soft-deleting and validating
 * departments against a WeighingSystemContext. The fee methods choose a formula by fee type and
 * treat a null type as a flat fee. The flat card amount is read from a different column depending
 * on the database version number. CreateFromRequest settles the request's RefNo before copying its
 * fields. Validate checks referenced ids and fills PostOffice from the post code.
 */
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Linq;

namespace PelraRio.Common.BOExtensions.WeighingSystem
{
    public static class DepartmentExtensions
    {
        /// <summary>
        /// A null fee type falls back to FlatFee, and missing amounts count as 0. A type outside
        /// the three handled cases throws.
        /// </summary>
        public static decimal GetCardProcessingFee(this Departments self, decimal chargeAmount, int dbNumericVersion)
        {
            switch (self.CardProcessingFeeType ?? ProcessingFeeType.FlatFee)
            {
                case ProcessingFeeType.FlatFee:
                    // From version 622130 on, the flat amount lives in CardProcessingFlatFee;
                    // older databases keep it in CardProcessingFee.
                    return dbNumericVersion >= 622130 ? self.CardProcessingFlatFee ?? 0 : self.CardProcessingFee ?? 0;
                case ProcessingFeeType.Percentage:
                    // Rounds to cents with halves going away from zero. For example, a 2.5 rate on
                    // 123.45 gives 3.08625, which rounds to 3.09.
                    return Math.Round(chargeAmount * (self.CardProcessingFee ?? 0) / 100, 2, MidpointRounding.AwayFromZero);
                case ProcessingFeeType.FlatPlusPercentage:
                    // Only the percentage part is rounded, and the flat part is added as is. For
                    // example, 0.30 flat plus 2.9% of 100 gives 0.30 + 2.90 = 3.20.
                    return (self.CardProcessingFlatFee ?? 0) + Math.Round(chargeAmount * ((self.CardProcessingFee ?? 0) / 100), 2, MidpointRounding.AwayFromZero);
                default:
                    throw new Exception($"Processing fee type of {self.CardProcessingFeeType} is not configured");
            }
        }

        public static decimal GetACHProcessingFee(this Departments self, decimal chargeAmount, int dbNumericVersion)
        {
            // The version check comes before the fee type is read, so even flat-fee departments
            // throw on databases older than 623010.
            if (dbNumericVersion < 623010)
                throw new InvalidOperationException("ACH payments are not supported by target database. Weighing System version 6.23.01 or later is required");

            switch (self.ACHProcessingFeeType ?? ProcessingFeeType.FlatFee)
            {
                case ProcessingFeeType.FlatFee:
                    return self.ACHProcessingFlatFee ?? 0;
                case ProcessingFeeType.Percentage:
                    return Math.Round(chargeAmount * ((self.ACHProcessingFee ?? 0) / 100), 2, MidpointRounding.AwayFromZero);
                case ProcessingFeeType.FlatPlusPercentage:
                    return (self.ACHProcessingFlatFee ?? 0) + Math.Round(chargeAmount * ((self.ACHProcessingFee ?? 0) / 100), 2, MidpointRounding.AwayFromZero);
                default:
                    throw new Exception($"Processing fee type of {self.ACHProcessingFeeType} is not configured");
            }
        }

        /// <summary>
        /// Describes the card fee only. When CardProcessingFeeType is null, neither amount is set
        /// and Enabled comes out true, because only a FlatFee type with a zero or missing amount
        /// disables it.
        /// </summary>
        public static ProcessingFeeSettings GetProcessingFeeSettings(this Departments self, int dbNumericVersion)
        {
            decimal? flatFee = null;
            if ((self.CardProcessingFeeType == ProcessingFeeType.FlatFee) ||
                (self.CardProcessingFeeType == ProcessingFeeType.FlatPlusPercentage))
            {
                // Uses the same 622130 threshold as GetCardProcessingFee, so both read the flat
                // amount from the same column.
                flatFee = dbNumericVersion < 622130 ? self.CardProcessingFee : self.CardProcessingFlatFee;
            }

            decimal? percentageFee = null;
            if ((self.CardProcessingFeeType == ProcessingFeeType.Percentage) ||
                (self.CardProcessingFeeType == ProcessingFeeType.FlatPlusPercentage))
            {
                percentageFee = self.CardProcessingFee;
            }

            return new ProcessingFeeSettings
            {
                Enabled = !((self.CardProcessingFeeType == ProcessingFeeType.FlatFee) && ((flatFee ?? 0) == 0)),
                FeeType = self.CardProcessingFeeType,
                FlatFee = flatFee,
                Rate = percentageFee
            };
        }

        /// <summary>
        /// Changes request.RefNo itself. A RefNo already used by a non-deleted department of the
        /// same company is replaced by the highest RefNo in the whole table plus one. For example,
        /// with RefNos 3 and 7, a request for 3 in that company gets 8. A null RefNo gets max + 1,
        /// or 1 when the table is empty.
        /// </summary>
        public static Departments CreateFromRequest(this Departments self, ModifyDepartmentRequest request, WeighingSystemContext w8Ctx)
        {
            if (request.RefNo != null)
            {
                var exists = w8Ctx.Departments.Any(opt => (opt.RefNo == request.RefNo) && (opt.CompanyId == request.CompanyId) && (opt.RecordDeleted != true));
                if (exists)
                    request.RefNo = w8Ctx.Departments.Max(opt => opt.RefNo) + 1;
            }
            else
            {
                request.RefNo = (w8Ctx.Departments.Max(opt => (int?)opt.RefNo) ?? 0) + 1;
            }

            // The instance returned by CopyLikeFields is what the caller receives.
            self = self.CopyLikeFields(request);
            return self;
        }

        public static void ReplaceAllFields(this Departments self, ModifyDepartmentRequest request)
        {
            // Keeps the stored creation stamp, so the copy of the request's fields cannot
            // overwrite it. A missing edit stamp becomes the current UTC time.
            request.RecordCreated = self.RecordCreated;
            request.RecordEdited = request.RecordEdited ?? DateTime.UtcNow;
            self = self.CopyLikeFields(request);
        }

        public static void Patch(this Departments self, JsonPatchDocument patchDoc)
        {
            var serviceProvider = new EntityPatch();
            // An invalid patch throws with the validator's LastError before ApplyTo runs, so the
            // entity is left untouched.
            if (!serviceProvider.ValidatePatchDoc(typeof(Departments), patchDoc))
                throw new InvalidOperationException(serviceProvider.LastError);

            patchDoc.ApplyTo(self);
        }

        public static void Delete(this Departments self)
        {
            // Soft delete. The row stays in the table, but the RefNo clash check in
            // CreateFromRequest ignores it.
            self.RecordDeleted = true;
            self.RecordEdited = DateTime.UtcNow;
        }

        public static void Validate(this Departments self, WeighingSystemContext w8Ctx)
        {
            // Each referenced id must exist, otherwise an EntityValidationException names it. The
            // checks run in order, so the first missing id is the one reported.
            var exists = w8Ctx.Companies.Any(opt => opt.Id == self.CompanyId);
            if (!exists)
                throw new EntityValidationException($"CompanyId {self.CompanyId} does not exist");

            if (self.PostCodeId != null)
            {
                var postCode = w8Ctx.PostCodes.Find(self.PostCodeId);
                if (postCode == null)
                    throw new EntityValidationException($"PostCodeId {self.PostCodeId} does not exist");
                // The post office is always refreshed from the post code row, whatever value the
                // entity already held.
                self.PostOffice = postCode.PostOffice;
            }
            if (self.PriceListId != null)
            {
                exists = w8Ctx.PriceLists.Any(opt => opt.Id == self.PriceListId);
                if (!exists)
                    throw new EntityValidationException($"PriceListId {self.PriceListId} does not exist");
            }
            if (self.CampaignId != null)
            {
                // Campaign ids are looked up in the PriceLists set.
                exists = w8Ctx.PriceLists.Any(opt => opt.Id == self.CampaignId);
                if (!exists)
                    throw new EntityValidationException($"CampaignId {self.CampaignId} does not exist");
            }
        }
    }

    /// <summary>
    /// Read-only summary of a department's card fee, built by GetProcessingFeeSettings.
    /// </summary>
    public class ProcessingFeeSettings
    {
        public bool Enabled { get; set; }
        public ProcessingFeeType? FeeType { get; set; }
        /// <summary>
        /// Null gives an empty string, and the two flat types get custom labels. Any other value
        /// uses its enum member name, so Percentage shows as "Percentage".
        /// </summary>
        public string FeeTypeText {
            get
            {
                if (FeeType == null)
                    return string.Empty;

                switch (FeeType)
                {
                    case ProcessingFeeType.FlatFee:
                        return "Flat Fee";
                    case ProcessingFeeType.FlatPlusPercentage:
                        return "Flat Fee + Percentage";
                    default:
                        return Enum.GetName(FeeType.Value);
                }
            }
        }
        public decimal? FlatFee { get; set; }
        public decimal? Rate { get; set; }
    }
}
