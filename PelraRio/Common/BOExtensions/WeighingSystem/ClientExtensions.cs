using Microsoft.AspNetCore.JsonPatch;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PelraRio.Common.BOExtensions.WeighingSystem
{
    public static class ClientExtensions
    {
        public async static Task<ClientContacts> CreateContactAsync(this Clients self, ModifyClientContactRequest newContact, int? iW8LocationId)
        {
            var contact = new ClientContacts
            {
                RecordCreated = newContact.RecordCreated ?? DateTime.UtcNow,
                RecordDeleted = newContact.RecordDeleted.GetValueOrDefault(),
                ClientId = self.Id,
                Name = newContact.Name,
                Surname = newContact.Surname,
                Tel1 = newContact.Tel1,
                Tel2 = newContact.Tel2,
                TelSms = newContact.TelSms,
                Fax1 = newContact.Fax1,
                Email = newContact.Email?.Trim(),
                Fax2 = newContact.Password,
                NoReceipts = newContact.NoReceipts ?? false,
                Remarks = newContact.Remarks,
                ReportName = newContact.ReportName,
                AutoRunReport = newContact.AutoRunReport,
                AutoRunTime = newContact.AutoRunTime,
                Address1 = newContact.Address1,
                Address2 = newContact.Address2,
                PostCodeId = newContact.PostCodeId,
                PostOffice = newContact.PostOffice,
                State = newContact.State,
                EnableIW8Access = newContact.EnableIW8Access,
            };

            if (contact.EnableIW8Access)
            {
                if (!iW8LocationId.HasValue)
                    throw new ArgumentNullException("ixdeRo Location ID must be provided when creating an ixdeRo enabled client contact");

                await contact.CreateIW8AccountAsync(iW8LocationId.Value);
            }

            self.ClientContacts.Add(contact);
            
            return contact;
        }

        /// <summary>
        /// Apply a JSON Patch doc, changing values only if they are recognised
        /// as fields in the datasource, or clearing if configured to do so.
        /// </summary>
        public static void Patch(this Clients self, JsonPatchDocument patchDoc, int? locationId = null)
        {
            var EntityPatch = new EntityPatch();

            if (!EntityPatch.ValidatePatchDoc(typeof(Clients), patchDoc, locationId))
            {
                throw new InvalidOperationException(EntityPatch.LastError);
            }

            patchDoc.ApplyTo(self);
        }

        public static Clients CreateFromRequest(this Clients self, ModifyClientRequest request, WeighingSystemContext w8Ctx)
        {
            self.ReplaceAllFields(request, w8Ctx);

            return self;
        }

        public static void ReplaceAllFields(this Clients self, ModifyClientRequest request, WeighingSystemContext w8Ctx)
        {
            // default values
            request.Id = self.Id;
            request.RecordEdited = request.RecordEdited ?? DateTime.UtcNow; // provide a default

            request.ClientGroupFlag ??= false;

            // Identity fields take precedence over the value / text / ref no fields.
            if (request.CreditLimitId.HasValue)
                request.CreditLimitValue = null;

            if (request.PostCodeId.HasValue)
                request.PostCodeText = null;

            if (request.ClientGroupId.HasValue)
                request.ClientGroupRefNo = null;

            // apply entity, only setting fields with matching property names.
            EntityPatch.CopyLikeFields(self, request, false);

            // set the defaults based on WeighingSystem behaviour
            self.SetDefaultValues(w8Ctx);

            // Change credit limit resolution
            if (request.CreditLimitValue.HasValue)
                self.SetCreditLimit(request.CreditLimitValue.Value, w8Ctx);

            // Handle reconciliation of text, IDs, etc. not capture through the like-fields copy
            if (!string.IsNullOrEmpty(request.PostCodeText)) { self.PostCodeId = w8Ctx.PostCodes.Where(postcode => postcode.PostCode == request.PostCodeText).Select(postcode => postcode.Id).FirstOrDefault(); }
            if (request.ClientGroupRefNo.HasValue) { self.ClientGroup = w8Ctx.ClientGroups.Where(group => group.CompanyId == self.CompanyId && group.RecordDeleted != true && group.RefNo == request.ClientGroupRefNo).AsNoTracking().FirstOrDefault(); }
        }

        // emulate WeighingSystem default behaviour if values not provided on creation
        public static void SetDefaultValues(this Clients self, WeighingSystemContext w8Ctx)
        {
            // set defaults
            self.PrintTicket ??= true;
            self.Vatpercent ??= 0;
            self.TermsOfPayment ??= 0;
            self.PayMethod ??= 0;
            self.Dltype ??= 0;
            self.CommercialAccount ??= false;
            self.AutoAddScheduledProducts ??= true;
            self.Exportable ??= true;
            self.IncludeTransport ??= false;
            self.UniqueFlag ??= false;
            self.LocationsOff ??= false;
            self.Status ??= 1;
            self.ClientGroupFlag ??= false;
            self.RecordDeleted ??= false;
            self.Balance ??= 0;

            // post code id takes precedence over post code text field.
            // if both provided, assume the text matches and overwrite the text field
            // may effect Apply() operation, where the DB object was already here and we just modify it
            if (!self.PostCodeId.HasValue && !string.IsNullOrEmpty(self.PostCodeText))
            {
                self.PostCodeId = w8Ctx.PostCodes.Where(postcode => postcode.PostCode == self.PostCodeText).Select(postcode => postcode.Id).FirstOrDefault();
            }

            // If entity has no RefNo set, generate from DB
            if (self.RefNo == 0)
            {
                self.RefNo = (w8Ctx.Clients.Where(clients => clients.CompanyId == self.CompanyId).Max(opt => (int?)opt.RefNo) ?? 0) + 1;
            }

            if (self.ClientGroupId == 0)
            {
                self.ClientGroupId = w8Ctx.ClientGroups.Where(group => group.CompanyId == self.CompanyId && group.RecordDeleted != true).Min(group => (int?)group.Id) ?? 0;
            }

            // Change credit limit resolution
            if (self.CreditLimitValue.HasValue)
                self.SetCreditLimit(self.CreditLimitValue.Value, w8Ctx);
        }

        // emulate WeighingSystem behaviour regarding entity validation, throw an exception if Foreign Key records are not found.
        public static void Validate(this Clients self, WeighingSystemContext w8Ctx)
        {
            // CompanyId Key must exist for a Companies record
            if (!w8Ctx.Companies.Any(opt => opt.Id == self.CompanyId))
                throw new EntityValidationException($"CompanyId {self.CompanyId} does not exist");

            // RefNo must be unique for this company
            if (w8Ctx.Clients.Any(opt => opt.Id != self.Id && opt.RecordDeleted == false && opt.RefNo == self.RefNo && opt.CompanyId == self.CompanyId))
                throw new EntityValidationException($"RefNo {self.RefNo} is not unique for company id {self.CompanyId}");

            // ClientGroupId Key must exist for a ClientGroups record
            if (!w8Ctx.ClientGroups.Any(opt => opt.Id == self.ClientGroupId))
                throw new EntityValidationException($"ClientGroupId {self.ClientGroupId} does not exist");

            // If PostCodeId provided, it must exist
            if (self.PostCodeId.HasValue)
                if (!w8Ctx.PostCodes.Any(opt => opt.Id == self.PostCodeId))
                    throw new EntityValidationException($"PostCodeId {self.PostCodeId} does not exist");

            // If PriceListId provided, it must exist
            if (self.PriceListId.HasValue)
                if (!w8Ctx.PriceLists.Any(opt => opt.Id == self.PriceListId))
                    throw new EntityValidationException($"PriceListId {self.PriceListId} does not exist");

            // If CreditLimitId provided, it must exist
            if (self.CreditLimitId.HasValue)
                if (!w8Ctx.CreditLimits.Any(opt => opt.Id == self.CreditLimitId))
                    throw new EntityValidationException($"CreditLimitId {self.CreditLimitId} does not exist");

            // If SupervisorDepartmentId provided, it must exist
            if (self.SupervisorDepartmentId.HasValue)
                if (!w8Ctx.Departments.Any(opt => opt.Id == self.SupervisorDepartmentId))
                    throw new EntityValidationException($"SupervisorDepartmentId {self.SupervisorDepartmentId} does not exist");

            // If DriversLicenseId provided, it must exist
            if (self.DriversLicenseId.HasValue)
                if (!w8Ctx.DriversLicenses.Any(opt => opt.Id == self.DriversLicenseId))
                    throw new EntityValidationException($"DriversLicenseId {self.DriversLicenseId} does not exist");

        }

        public static void SetCreditLimit(this Clients self, decimal creditLimit, WeighingSystemContext w8Ctx, bool createIfNotExists = true)
        {
            var existingCreditLimit = w8Ctx.CreditLimits.FirstOrDefault(opt => opt.CompanyId == self.CompanyId && opt.RecordDeleted != true && opt.Limit == creditLimit)?.Id;

            if (!existingCreditLimit.HasValue)
            {
                var newCreditLimitRefNo = w8Ctx.CreditLimits.Count() > 0
                    ? w8Ctx.CreditLimits.Max(opt => opt.RefNo) + 1
                    : 1;

                var newCreditLimit = new CreditLimits
                {
                    RecordCreated = DateTime.UtcNow,
                    RecordEdited = DateTime.UtcNow,
                    RecordDeleted = false,
                    RefNo = newCreditLimitRefNo,
                    Name = $"{Math.Round(creditLimit, 2, MidpointRounding.AwayFromZero)}",
                    CompanyId = self.CompanyId,
                    Limit = creditLimit,
                    Reaction = CreditLimitReaction.ShowWarningMessage,
                    Remarks = $"API Auto Generated at {DateTime.UtcNow} UTC"
                };
                self.CreditLimit = newCreditLimit;
            }
            else
            {
                self.CreditLimitId = existingCreditLimit.Value;
            }
        }

        public static void Delete(this Clients self)
        {
            self.RecordDeleted = true;
            self.RecordEdited = DateTime.UtcNow;
        }
    }
}
