/*
 * Reads settings rows from the weighing-system database and fills in defaults for any that are
 * missing. It then turns groups of them into typed objects for accounting export, price
 * calculation and price management, and returns lists of ticket and user settings.
 * GetBulkAppSettings is the shared loader: the typed getters pass it setting names with defaults,
 * then parse each returned Value string by name. Rows built from defaults carry the Remarks
 * "Application Default", which GetAccountingExportSettings checks to tell a stored value from a
 * fallback. The two caches and the LastError/ErrorStatusCode pair belong to the instance, so they
 * carry over between calls until ResetStatus clears the status.
 */
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Enums.Exporting;
using PelraRio.Common.Enums.General;
using PelraRio.Common.Enums.Pricing;
using PelraRio.Common.Extensions;
using PelraRio.Common.Utilities;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Common.BOExtensions.Managers
{
	public class AppSettingsManager
	{
		/// <summary>
		/// Every lookup runs through this context, and Add saves new rows through it.
		/// </summary>
		private readonly WeighingSystemContext _ctx;
		/// <summary>
		/// Created and filled only when it is still null on a GetPriceCalcSettings call, so it
		/// holds a single entry: the department of the first such call.
		/// </summary>
		private Dictionary<int, PriceCalculationSettings>? m_PriceSettingsCache;
		/// <summary>
		/// Used by GetAppSetting. Its entries are matched on name, company, department and user,
		/// but not on machine name.
		/// </summary>
		private List<AppSettings>? m_AppSettingCache;

		/// <summary>
		/// Set to 404 when GetAppSetting falls back to a default, and to 500 when Add fails to
		/// save. A later successful call does not clear it; only ResetStatus does.
		/// </summary>
		public int? ErrorStatusCode { get; private set; }
		public string? LastError { get; private set; }

		public AppSettingsManager(WeighingSystemContext ctx) { _ctx = ctx; }

		/// <summary>
		/// Loads all requested names in one query, matching names without regard to case and
		/// requiring exact company, department and user scope (a null id matches only rows where
		/// that column is null). The machine column is not filtered. The result has one entry per
		/// request, in request order, so duplicate requests give duplicate entries.
		/// </summary>
		public List<AppSettings> GetBulkAppSettings(
			List<BulkAppSettingRequest> settings,
			int? companyId = null, int? departmentId = null, int? userId = null)
		{
			//Converts all keys to uppercase for easier comparison
			List<string> keyNames = settings.Select(s => s.KeyName.ToUpper()).ToList();

			//Gets all settings for the keys given
			List<AppSettings> dbSettings = _ctx.AppSettings
				.AsNoTracking()
				.Where(setting => keyNames.Contains(setting.Name.ToUpper())
					&& setting.CompanyId == companyId && setting.DepartmentId == departmentId && setting.UserId == userId)
				.ToList();

			List<AppSettings> response = new();
			foreach (BulkAppSettingRequest settingRequest in settings)
			{
				// If stored names differ only in case, the first row the query returned is used.
				AppSettings? setting = dbSettings
					.FirstOrDefault(setting => setting.Name.ToUpper() == settingRequest.KeyName.ToUpper());
				if (setting == null)
				{
					// The default's Value is DefaultValue.ToString(), so false becomes "False" and
					// 0 becomes "0"; the typed getters parse these strings. UserId is left unset
					// on defaults.
					response.Add(new AppSettings
					{
						CompanyId = companyId,
						DepartmentId = departmentId,
						Name = settingRequest.KeyName,
						Value = settingRequest.DefaultValue?.ToString() ?? string.Empty,
						Remarks = "Application Default"
					});
				}
				else
				{
					response.Add(setting);
				}
			}

			return response;
		}

		/// <summary>
		/// When useCache is true, the cache is searched first; the call that creates the empty
		/// cache skips that search and goes straight to the database. The database query also
		/// filters on machine name, while the cache search does not.
		/// </summary>
		public AppSettings GetAppSetting(
			string settingName, 
			object? defaultValue,
			int? companyId = null, int? departmentId = null,
			int? userId = null, string? machineName = null,
			bool? useCache = false)
		{
			AppSettings? result = null;
			if (useCache == true)
			{
				//Use cached copy
				if (m_AppSettingCache == null) { m_AppSettingCache = new List<AppSettings>(); }
				else
				{
					//Find matching setting
					result = m_AppSettingCache.FirstOrDefault(opt =>
						opt.Name == settingName && opt.CompanyId == companyId &&
						opt.DepartmentId == departmentId && opt.UserId == userId);
					// A hit returns the cached object without querying, even if the database has
					// changed since it was cached.
					if (result != null) { return result; }
				}
			}

			//Lookup setting from database if no setting is found in cache
			result = _ctx.AppSettings.FirstOrDefault(
				opt =>
					opt.Name == settingName &&
					opt.CompanyId == companyId && opt.DepartmentId == departmentId && opt.UserId == userId &&
					opt.MachineId == machineName);

			// No row matched every scope column, including machine name. A default is built and
			// the 404 status is recorded, which later callers can read until ResetStatus.
			if (result == null)
			{
				//No setting found, provide a default fallback
				result = new AppSettings
				{
					CompanyId = companyId,
					DepartmentId = departmentId,
					MachineId = machineName,
					Name = settingName,
					Value = defaultValue?.ToString() ?? string.Empty,
					Remarks = "Application Default"
				};
				LastError = "Setting not found, Default value returned";
				ErrorStatusCode = 404;
			}

			// Caches both database rows and built defaults. The list is never null here, because
			// the useCache branch above creates it. A cached default keeps hiding a row that is
			// added later.
			if (useCache == true) { m_AppSettingCache!.Add(result); }
			return result;
		}

		/// <summary>
		/// Saves immediately. The value is stored through ToString, so true is saved as "True" and
		/// 1 as "1". On any exception it returns null and records status 500 instead of rethrowing.
		/// </summary>
		public AppSettings? Add(
			string settingName, object value,
			int? companyId = null, int? departmentId = null, int? userId = null)
		{
			AppSettings setting = new()
			{
				RecordCreated = DateTime.UtcNow,
				RecordEdited = DateTime.UtcNow,
				RecordDeleted = false,
				CompanyId = companyId,
				DepartmentId = departmentId,
				UserId = userId,
				Name = settingName,
				Value = value.ToString(),
			};

			_ctx.Add(setting);
			try { _ctx.SaveChanges(); }
			catch (Exception)
			{
				LastError = "AppSettingsManager.Add() Exepction Thrown -> Unable to save AppSetting to database";
				ErrorStatusCode = 500;

				return null;
			}

			return setting;
		}

		/// <summary>
		/// Builds a fixed list of ticket requirement flags for one department, treating a null
		/// department as 1. Only rows scoped to that department alone are read: company, user and
		/// machine must all be null.
		/// </summary>
		public List<AppSettings> GetTicketRequirements(int? departmentId)
		{
			if (departmentId == null) { departmentId = 1; }

			//Default settings list
			Dictionary<string, bool> ticketSettings = new()
			{
				{ "ProductRequired", false },
				{ "CustomerRequired", false },
				{ "SellerRequired", false },
				{ "CustomerOrSellerRequired", false },
				{ "VehicleRequired", false },
				{ "NotesRequired", false },
				{ "SignatureRequired", false },
				{ "FingerprintRequired", false },
				{ "FacialImageRequired", false },
				{ "SellerPhoneNumberRequired", false },
				{ "SellerAddressRequired", false },
				{ "SellerPhysicalAddressRequired", false },
				{ "SellerEmployerRequired", false },
				{ "SellerEmployerPhoneNumberRequired", false },
				{ "SellerDOBRequired", false },
				{ "SellerValidDriversLicenseRequired", false },
				{ "SellerHairColorRequired", false },
				{ "SellerEyeColorRequired", false },
				{ "SellerWeightRequired", false },
				{ "SellerHeightRequired", false },
				{ "SellerGenderRequired", false },
				{ "AccountEmailRequired", false },
				{ "Custom1Required", false },
				{ "Custom2Required", false },
				{ "Custom3Required", false },
				{ "Custom4Required", false },
				{ "Custom5Required", false },
				{ "SellerMarksRequired", false },
				{ "SellerEthnicityRequired", false },
				{ "SellerDriversLicenseNumberRequired", false },
				{ "SellerIDTypeRequired", false },
				{ "VehicleStateRequired", false },
				{ "VehicleYearRequired", false },
				{ "VehicleMakeRequired", false },
				{ "VehicleModelRequired", false },
				{ "VehicleColorRequired", false },
				{ "VehicleGroupRequired", false },
				{ "ProductDescRequired", false },
				{ "ProductGroupRequired", false },
				{ "HumidityPercentRequired", false },
				{ "ProductImageRequired", false },
				{ "VehicleImageRequired", false },
				{ "ProjectRequired", false },
				{ "ProjectNameRequired", false },
				{ "ProjectPONumberRequired", false },
				{ "ProjectAddressRequired", false },
				{ "ProjectZipRequired", false },
				{ "ProjectCityRequired", false },
				{ "ProjectStateRequired", false },
				{ "ProjectJobNumberRequired", false },
				{ "ValidCTCRequired", false },
				{ "InboundDocRequired", false },
				{ "OutboundDocRequired", false },
			};

			// These key names drive both the query filter and the order of the response.
			List<string> appSettingsKeys = ticketSettings.Select(opt => opt.Key).ToList();
			List<AppSettings> dbTicketSettings = _ctx.AppSettings
				.AsNoTracking()
					.Where(opt =>
						appSettingsKeys.Contains(opt.Name) &&
						opt.CompanyId == null && opt.UserId == null && opt.MachineId == null &&
						opt.DepartmentId == departmentId)
				.ToList();

			//Combine default and database settings together
			List<AppSettings> response = new();
			foreach (KeyValuePair<string, bool> ticketSetting in ticketSettings)
			{
				// Stored rows keep "1" for required. The conversion on the else branch turns "1"
				// into "True" and any other value into "False", so the whole list uses the same
				// "True"/"False" form as the defaults.
				AppSettings? dbTicketSetting = dbTicketSettings.FirstOrDefault(opt => opt.Name == ticketSetting.Key);
				if (dbTicketSetting == null)
				{
					//Add default
					dbTicketSetting = new AppSettings
					{
						CompanyId = null,
						DepartmentId = departmentId,
						MachineId = null,
						Name = ticketSetting.Key,
						Value = ticketSetting.Value.ToString(),
						Remarks = "Application Default"
					};
				}
				else { dbTicketSetting.Value = (dbTicketSetting.Value == "1").ToString(); } //Convert from 1 or 0 to true or false;
				// The database row's Value is changed on an untracked copy, so the stored row is
				// not altered.
				response.Add(dbTicketSetting);
			}

			//Look up additional settings
			response.Add(GetAppSetting("SellerMinimumAgeRequired", 0, departmentId: departmentId));

			return response;
		}

		/// <summary>
		/// Returns the fixed user flags. For a null user, every entry is a default and no query
		/// runs.
		/// </summary>
		public List<AppSettings> GetUserSettings(int? userId, int? departmentId)
		{
			// Values become strings through ToString: booleans turn into "True"/"False", and
			// PrintStatus stays "1".
			Dictionary<string, object> defaultSettings = new()
			{
				{ "UserRecalculatePrices", false },
				{ "SaveUI", true },
				{ "UserTransportFix", false },
				{ "UserCalculateAsphaltPrices", false },
				{ "UserShowExportButton", false },
				{ "UserExportFromDate", false },
				{ "HidePrices", false },
				{ "UserPriceListAdjust", false },
				{ "PrintStatus", "1" },
				{ "UserAllowMerge", false },
				{ "AllowCTCIDPrinting", false },
				{ "SimpleTabletMode", false },
			};

			List<AppSettings> response = new();
			if (userId == null)
			{
				foreach (KeyValuePair<string, object> setting in defaultSettings)
				{
					response.Add(new()
					{
						Name = setting.Key,
						Value = setting.Value.ToString(),
						CompanyId = null,
						DepartmentId = null,
						MachineId = null,
						UserId = userId,
						Remarks = "Application Default"
					});
				}
			}
			else
			{
				// Rows must belong to this user, with no company or machine set.
				List<string> appSettingKeys = defaultSettings.Select(setting => setting.Key).ToList();
				IQueryable<AppSettings> dbUserSettings = _ctx.AppSettings
					.Where(setting => setting.CompanyId == null &&
						setting.MachineId == null &&
						setting.UserId == (int)userId &&
						appSettingKeys.Contains(setting.Name));
				// Without a department, rows from any department can match, and the first one
				// found for each name wins.
				if(departmentId != null)
				{
					dbUserSettings = dbUserSettings.Where(setting => setting.DepartmentId == departmentId);
				}

				List<AppSettings> dbUserSettingsResult = dbUserSettings.AsNoTracking().ToList();
				foreach (KeyValuePair<string, object> defaultSetting in defaultSettings)
				{
					AppSettings? setting = dbUserSettingsResult.FirstOrDefault(dbSetting => dbSetting.Name == defaultSetting.Key);
					if (setting == null)
					{
						// Defaults always have a null DepartmentId, even when a department was
						// given.
						setting = new()
						{
							Name = defaultSetting.Key,
							Value = defaultSetting.Value.ToString(),
							CompanyId = null,
							DepartmentId = null,
							MachineId = null,
							UserId = userId,
							Remarks = "Application Default"
						};
					}
					response.Add(setting);
				}
			}

			return response;
		}

		/// <summary>
		/// Reads the department-level export settings, with company and user null, and turns their
		/// strings into typed values. Numeric settings go through int.Parse, so a non-numeric
		/// stored value throws. Flags with a numeric default count as true only for "1". Flags with
		/// a boolean default count as true only for the exact string "True", so a stored "true" or
		/// "1" reads as false for them.
		/// </summary>
		public AccountingExportSettings GetAccountingExportSettings(int departmentId)
		{
			List<BulkAppSettingRequest> settings = new()
			{
				new("OneInvoicePer", 0),
				new("GroupInvoiceLinesBy", 0),
				new("GetClientNamesFrom", 0),
				new("GetProductNamesFrom", 0),
				new("GetInvoiceNumbersFrom", 0),
				new("DefaultTerms", 0),
				new("ARAccount", string.Empty),
				new("APAccount", string.Empty),
				new("CashAccount", string.Empty),
				new("CheckingAccount", string.Empty),
				new("COGSAccount", string.Empty),
				new("SalesTaxID", string.Empty),
				new("SalesTax", string.Empty),
				new("SalesTaxVendor", string.Empty),
				new("SalesTaxAccount", string.Empty),
				new("TaxAdjustmentAccount", string.Empty),
				new("TaxAdjustmentName", string.Empty),
				new("MVAFactor", "7"),
				new("BusinessType", 0),
				new("ExportOnHold", 0),
				new("AllowZeroNetWeight", false),
				new("AutoAssignInvoiceNumbers", false),
				new("MarkExportsAsPaid", 0),
				new("DisableQBCharLimits", false),
				new("LockExportedWeighings", 1),
				new("ExportPaidOrders", 0),
				new("AccountingServer", string.Empty),
				new("AccountingDatabase", string.Empty),
				new("QBVendorCheck", false),
				new("QBVendorCheckLineItems", false),
				new("QBCheckLineItemsSDK", false),
				new("QuickbooksVendorPO", false),
				new("QuickbooksStatementCharge", false),
				new("QBSalesReceipts", false),
			};

			// Each request name must come back exactly once, since FindByName is applied to every
			// name below.
			List<AppSettings> dbSettings = GetBulkAppSettings(settings, null, departmentId, null);
			AccountingExportSettings result = new()
			{
				OneInvoicePer = (OneInvoicePer)int.Parse(dbSettings.FindByName("OneInvoicePer").Value),
				GroupInvoiceLinesBy = (GroupInvoiceLinesBy)int.Parse(dbSettings.FindByName("GroupInvoiceLinesBy").Value),
				GetClientNamesFrom = (GetClientNamesFrom)int.Parse(dbSettings.FindByName("GetClientNamesFrom").Value),
				GetProductNamesFrom = (GetProductNamesFrom)int.Parse(dbSettings.FindByName("GetProductNamesFrom").Value),
				GetInvoiceNumbersFrom = (GetInvoiceNumbersFrom)int.Parse(dbSettings.FindByName("GetInvoiceNumbersFrom").Value),
				BusinessType = (BusinessTypes)int.Parse(dbSettings.FindByName("BusinessType").Value),
				DefaultTerms = int.Parse(dbSettings.FindByName("DefaultTerms").Value),
				ARAccount = dbSettings.FindByName("ARAccount").Value,
				APAccount = dbSettings.FindByName("APAccount").Value,
				CashAccount = dbSettings.FindByName("CashAccount").Value,
				CheckingAccount = dbSettings.FindByName("CheckingAccount").Value,
				COGSAccount = dbSettings.FindByName("COGSAccount").Value,
				SalesTaxID = dbSettings.FindByName("SalesTaxID").Value,
				SalesTaxVendor = dbSettings.FindByName("SalesTaxVendor").Value,
				SalesTaxAccount = dbSettings.FindByName("SalesTaxAccount").Value,
				SalesTax = dbSettings.FindByName("SalesTax").Value,
				TaxAdjustmentAccount = dbSettings.FindByName("TaxAdjustmentAccount").Value,
				TaxAdjustmentName = dbSettings.FindByName("TaxAdjustmentName").Value,
				DefaultSalesTax = Convert.ToDecimal(dbSettings.FindByName("MVAFactor").Value),
				ExportOnHold = dbSettings.FindByName("ExportOnHold").Value == "1",
				AllowZeroNetWeight = dbSettings.FindByName("AllowZeroNetWeight").Value == true.ToString(),
				AutoAssignInvoiceNumbers = dbSettings.FindByName("AutoAssignInvoiceNumbers").Value == true.ToString(),
				MarkExportsAsPaid = dbSettings.FindByName("MarkExportsAsPaid").Value == "1",
				DisableQBCharLimits = dbSettings.FindByName("DisableQBCharLimits").Value == true.ToString(),
				LockExportedWeighings = dbSettings.FindByName("LockExportedWeighings").Value == "1",
				ExportPaidOrders = dbSettings.FindByName("ExportPaidOrders").Value == "1",
				AccountingServer = dbSettings.FindByName("AccountingServer").Value,
				AccountingDatabase = dbSettings.FindByName("AccountingDatabase").Value,
				QBVendorCheck = dbSettings.FindByName("QBVendorCheck").Value == true.ToString(),
				QBVendorCheckLineItems = dbSettings.FindByName("QBVendorCheckLineItems").Value == true.ToString(),
				QBCheckLineItemsSDK = dbSettings.FindByName("QBCheckLineItemsSDK").Value == true.ToString(),
				QuickbooksVendorPO = dbSettings.FindByName("QuickbooksVendorPO").Value == true.ToString(),
				QuickbooksStatementCharge = dbSettings.FindByName("QuickbooksStatementCharge").Value == true.ToString(),
				QBSalesReceipts = dbSettings.FindByName("QBSalesReceipts").Value == true.ToString(),
			};

			// Example: with AutoAssignInvoiceNumbers stored as "True" and no GetInvoiceNumbersFrom
			// row, the default "0" is replaced by AutoAssign. If a GetInvoiceNumbersFrom row is
			// stored, even as "0", that stored value is kept.
			if (result.AutoAssignInvoiceNumbers == true &&
				dbSettings.FindByName("GetInvoiceNumbersFrom").Remarks == "Application Default")
			{
				result.GetInvoiceNumbersFrom = GetInvoiceNumbersFrom.AutoAssign;
			}

			return result;
		}

		/// <summary>
		/// With useCache true, a department already in the cache is returned without a query.
		/// Otherwise the eight pricing settings are loaded for the department and mapped.
		/// </summary>
		public PriceCalculationSettings GetPriceCalcSettings(int departmentId, bool? useCache = false)
		{
			if (useCache == true)
			{
				//Use cached copy
				if (m_PriceSettingsCache?.Any(itm => itm.Key == departmentId) ?? false)
				{
					return m_PriceSettingsCache.First(itm => itm.Key == departmentId).Value;
				}
			}

			// RoundUpDecimals defaults to 2 and is parsed with int.Parse before the cast, so a
			// non-integer stored value throws. The two rounding flags count as true only for "1",
			// and ExcludeFromMinimumTicketCharge only for "True".
			List<BulkAppSettingRequest> settings = new()
			{
				new("DepartmentSurtaxRate", 0),
				new("DepartmentSurtaxThreshold", 0),
				new("DepartmentSurtaxType", 0),
				new("ExcludeFromMinimumTicketCharge", false),
				new("UseDocumentLevelRounding", 0),
				new("RoundUpDecimals", 2),
				new("MinimumTicketCharge", 0),
				new("UseDocumentLevelSurtaxRounding", 0),
			};

			List<AppSettings> dbSettings = GetBulkAppSettings(settings, null, departmentId, null);
			PriceCalculationSettings result = new()
			{
				UseDocumentLevelRounding = dbSettings.First(setting => setting.Name == "UseDocumentLevelRounding").Value == "1",
				UseDocumentLevelSurtaxRounding = dbSettings.First(setting => setting.Name == "UseDocumentLevelSurtaxRounding").Value == "1",
				MinimumTicketCharge = dbSettings.First(setting => setting.Name == "MinimumTicketCharge").Value.ToDecimal(0),
				ExcludeFromMinimumTicketCharge = dbSettings.First(setting => setting.Name == "ExcludeFromMinimumTicketCharge").Value == true.ToString(),
				RoundUpDecimals = (RoundToCurrencyType)int.Parse( dbSettings.First(setting => setting.Name == "RoundUpDecimals").Value),
				DepartmentSurtaxType = (SurtaxType)dbSettings.First(setting => setting.Name == "DepartmentSurtaxType").Value.ToInt(0),
				DepartmentSurtaxThreshold = dbSettings.First(setting => setting.Name == "DepartmentSurtaxThreshold").Value.ToDecimal(0),
				DepartmentSurtaxRate = dbSettings.First(setting => setting.Name == "DepartmentSurtaxRate").Value.ToDecimal(0)
			};

			//Store for later
			if (m_PriceSettingsCache == null)
			{
				// Storage happens only when the cache is first created. Results for any later
				// department are recomputed on each call, even with useCache.
				m_PriceSettingsCache = new();
				m_PriceSettingsCache.Add(departmentId, result);
			}
			return result;
		}
		 
		/// <summary>
		/// Uses bool.Parse and decimal.Parse, which throw on unparseable text. A stored "1" for
		/// ProductMinTotalExcludesTax or AllowNegativeNetWeights is therefore rejected, while the
		/// "False" and "0" defaults parse cleanly. UseAdvancedPriceLists is true only for "1".
		/// </summary>
		public PriceManagerSettings GetPriceManagerSettings(int departmentId)
		{
			List<BulkAppSettingRequest> settings = new()
			{
				new("ProductMinTotalExcludesTax", false),
				new("MinimumTicketCharge", 0),
				new("AllowNegativeNetWeights", false),
				new("BusinessType", 0),
				new("UseAdvancedPriceLists", 0)
			};
			List<AppSettings> dbSettings = GetBulkAppSettings(settings, null, departmentId, null);

			return new PriceManagerSettings
			{
				ProductMinTotalExcludesTax = bool.Parse(dbSettings.FindByName("ProductMinTotalExcludesTax").Value),
				MinimumTicketCharge = decimal.Parse(dbSettings.FindByName("MinimumTicketCharge").Value),
				AllowNegativeNetWeights = bool.Parse(dbSettings.FindByName("AllowNegativeNetWeights").Value),
				BusinessType = (BusinessTypes)int.Parse(dbSettings.FindByName("BusinessType").Value),
				UseAdvancedPriceLists = dbSettings.FindByName("UseAdvancedPriceLists").Value == "1",
			};
		}

		/// <summary>
		/// Leaves LastError as an empty string rather than null, so callers that test for null will
		/// not see a cleared error.
		/// </summary>
		public void ResetStatus()
		{
			LastError = string.Empty;
			ErrorStatusCode = null;
		}
	}
}
