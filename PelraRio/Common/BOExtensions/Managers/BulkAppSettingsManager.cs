/*
 * Defines plain data holders with no logic of their own. BulkAppSettingRequest pairs a setting key
 * with the value to fall back on when the setting is absent. PriceCalculationSettings and
 * AccountingExportSettings group related pricing and export settings, so a caller can pass each
 * group around as one object.
 */
using Newtonsoft.Json;
using PelraRio.Common.Utilities;
using PelraRio.Common.Enums.Exporting;
using PelraRio.Common.Enums.General;
using PelraRio.Common.Enums.Pricing;


namespace PelraRio.Common.BOExtensions.Managers
{
    /// <summary>
    /// A single setting to retrieve, with the value to use when it has none.
    /// </summary>
    public class BulkAppSettingRequest
    {
        /// <summary>
        /// Leaves KeyName and DefaultValue null, so the object can also be built by setting
        /// properties afterwards, as object initializers and serializers do.
        /// </summary>
        public BulkAppSettingRequest() { }

        /// <summary>
        /// Stores both arguments as given without checking them, so a null key or a null default is
        /// accepted here.
        /// </summary>
        public BulkAppSettingRequest(string keyName, object defaultValue)
        {
            KeyName = keyName;
            DefaultValue = defaultValue;
        }

        public string KeyName { get; set; }
        /// <summary>
        /// Typed as object so one request type can carry a default of any type. A value type such
        /// as a bool is boxed, and whoever reads it back must cast it to the expected type.
        /// </summary>
        public object DefaultValue { get; set; }
    }

    /// <summary>
    /// This is the data needed in order to re-calculate all of the totals in a weighing
    /// </summary>
    public class PriceCalculationSettings
    {
        public bool UseDocumentLevelRounding { get; set; }
        public bool UseDocumentLevelSurtaxRounding { get; set; }
        /// <summary>
        /// Starts at 0 until set, like every decimal property in these classes.
        /// </summary>
        public decimal MinimumTicketCharge { get; set; }
        public bool ExcludeFromMinimumTicketCharge { get; set; }
        public RoundToCurrencyType RoundUpDecimals { get; set; }

        /// <summary>
        /// An unset enum property holds the underlying value 0, whether or not the enum names a
        /// member for it.
        /// </summary>
        public SurtaxType DepartmentSurtaxType { get; set; }
        public decimal DepartmentSurtaxThreshold { get; set; }
        public decimal DepartmentSurtaxRate { get; set; }
    }

    /// <summary>
    /// This is the data and settings required to process an accounting export
    /// </summary>
    public class AccountingExportSettings
    {
        public OneInvoicePer OneInvoicePer { get; set; }
        public GroupInvoiceLinesBy GroupInvoiceLinesBy { get; set; }
        public GetClientNamesFrom GetClientNamesFrom { get; set; }
        public GetProductNamesFrom GetProductNamesFrom { get; set; }
        public GetInvoiceNumbersFrom GetInvoiceNumbersFrom { get; set; }
        public BusinessTypes BusinessType { get; set; }
        public int DefaultTerms { get; set; }
        /// <summary>
        /// Unset string properties such as the account names are null, not empty, so readers should
        /// allow for null.
        /// </summary>
        public string ARAccount { get; set; }
        public string APAccount { get; set; }
        public string CashAccount { get; set; }
        public string CheckingAccount { get; set; }
        public string COGSAccount { get; set; }
        public string SalesTaxID { get; set; }
        public string SalesTaxVendor { get; set; }
        public string SalesTaxAccount { get; set; }
        public string SalesTax { get; set; }
        public string TaxAdjustmentAccount { get; set; }
        public string TaxAdjustmentName { get; set; }

        public decimal DefaultSalesTax { get; set; }

        public bool ExportOnHold { get; set; }
        public bool AllowZeroNetWeight { get; set; }
        public bool AutoAssignInvoiceNumbers { get; set; }
        public bool MarkExportsAsPaid { get; set; }
        public bool DisableQBCharLimits { get; set; }
        public bool LockExportedWeighings { get; set; }
        public bool ExportPaidOrders { get; set; }
        public string AccountingServer { get; set; }
        public string AccountingDatabase { get; set; }
        public bool QBVendorCheck { get; set; }
        public bool QBVendorCheckLineItems { get; set; }
        public bool QBCheckLineItemsSDK { get; set; }
        public bool QuickbooksVendorPO { get; set; }
        public bool QuickbooksStatementCharge { get; set; }
        public bool QBSalesReceipts { get; set; }
    }
}
