/*
 * Prices one order line by running an ordered list of pricing functions and keeping the first that
 * reports success. Construction with an order line, or SetOrderline, builds that list from the
 * order's PriceStructure string. GetPrice then calls each function in turn. Each returns a
 * (success, price) tuple and writes its method onto the shared PriceDetail. Standard pricing finds
 * a price-list row through ProductBasePriceList, which searches campaign, advanced project,
 * project, advanced client, client and department lists in that order, then CalculatePrice turns
 * the unit price into a line total through the line's CalcFormula. The context-only constructor
 * builds no list, so SetOrderline must succeed before GetPrice.
 */
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.Enums.General;
using PelraRio.Common.Enums.Pricing;
using PelraRio.Common.Utilities;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRio.Common.Helpers.Managers
{
    public class PriceManager
    {
        /// <summary>
        /// Pricing functions in priority order, taken from the order's PriceStructure.
        /// CalculateProductLimitPrice and CalculateOrderMinimumPrice also read this list to inspect
        /// the sequence.
        /// </summary>
        private List<Func<Tuple<bool, decimal>>> PricingFunctions;

        /// <summary>
        /// The line being priced. Every calculation reads Product, its units, Order and the weight
        /// and quantity fields from it.
        /// </summary>
        private OrderLines orderline;
        /// <summary>
        /// Result of the latest GetPrice. Pricing functions write Method onto whichever instance is
        /// current when they succeed.
        /// </summary>
        public PriceDetails PriceDetail { get; private set; }
        private AppSettingsManager _appSettingsMgr;

        private readonly WeighingSystemContext _ctx;
        /// <summary>
        /// Department scope passed to every app-setting lookup in this class.
        /// </summary>
        private int? _departmentId;

        /// <summary>
        /// Builds the pricing sequence at once, so m_OrderLine.Order must be loaded;
        /// CreatePricingFunctions may write a default PriceStructure back onto it.
        /// </summary>
        public PriceManager(ref OrderLines m_OrderLine, WeighingSystemContext ctx)
        {
            _ctx = ctx;
            _appSettingsMgr = new AppSettingsManager(ctx);
            orderline = m_OrderLine;
            PriceDetail = new PriceDetails();
            CreatePricingFunctions();
        }

        /// <summary>
        /// Leaves PricingFunctions unset; call SetOrderline before GetPrice or
        /// CalculateProductLimitPrice.
        /// </summary>
        public PriceManager(WeighingSystemContext ctx)
        {
            _ctx = ctx;
            _appSettingsMgr = new AppSettingsManager(ctx);
            PriceDetail = new PriceDetails();
        }

        public bool SetOrderline(int orderLineId)
        {
            // Loads the line untracked, with both product units, the order's ProductLimit and
            // Department, which the pricing functions and IsValidProductLimit read.
            var line = _ctx.OrderLines.AsNoTracking().Include(o => o.Product.Unit).Include(o => o.Product.Unit2).Include(o => o.Order.ProductLimit).Include(o => o.Order.Department)
                .FirstOrDefault(opt => opt.Id == orderLineId);
            // An unknown id returns false and keeps the previous line, PriceDetail and function
            // list unchanged.
            if (line == null)
            {
                return false;
            }
            orderline = line;
            PriceDetail = new PriceDetails();
            CreatePricingFunctions();
            return true;
        }

        public PriceDetails GetPrice()
        {
            return GetPrice(PricingFunctions);
        }

        /// <summary>
        /// Decides whether the department's campaign applies now. Only the time-of-day part of
        /// ValidFromTime and ValidToTime is used, placed on today's date.
        /// </summary>
        private bool UseCampaignPrices(Products product, Departments dept)
        {
            try
            {
                if (dept.Campaign == null)
                {
                    return false;
                }
                DateTime dFrom = Convert.ToDateTime(dept.Campaign.ValidFromTime);
                DateTime dTo = Convert.ToDateTime(dept.Campaign.ValidToTime);
                DateTime dNow = DateTime.Now;
                // The date range is checked only when both ends are set, against the date parts of
                // the campaign dates.
                if (dept.Campaign.ValidFromDate != null && dept.Campaign.ValidToDate != null)
                {
                    if (dNow < dept.Campaign.ValidFromDate.Value.Date || dNow > dept.Campaign.ValidToDate.Value.Date)
                    {
                        return false;
                    }
                }
                // A window whose start is later than its end wraps past midnight: for 22:00 to
                // 06:00, 23:00 passes the first test, 05:00 the second, and 12:00 fails both and
                // returns false.
                if (dNow.Date.Add(dFrom.TimeOfDay) > dNow.Date.Add(dTo.TimeOfDay))
                {
                    if (dNow >= dNow.Date.Add(dFrom.TimeOfDay) && dNow <= dNow.Date.AddDays(1) || dNow >= dNow.Date && dNow <= dNow.Date.Add(dTo.TimeOfDay))
                    {
                        // Continue with other fields
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // Ordinary same-day window: for 08:00 to 17:00, a call at 18:00 returns false.
                    if (dNow < dNow.Date.Add(dFrom.TimeOfDay) || dNow > dNow.Date.Add(dTo.TimeOfDay))
                    {
                        return false;
                    }
                }

                // ValidDays is a day bitmask only above 127; lower values skip the day test. Bit
                // 2^DayOfWeek marks a day, Sunday being 1, so 130 (128 + 2) allows only Monday.
                if (dept.Campaign.ValidDays > 127)
                {
                    if ((dept.Campaign.ValidDays & System.Convert.ToInt32(Math.Pow(2, (int)dNow.DayOfWeek))) == 0)
                    {
                        return false;
                    }
                }
                return true; // This campaign passed
            }
            catch (Exception)
            {
                // Any exception, such as an unparsable time string or a null department throwing
                // on dept.Campaign, means no campaign pricing.
                return false;
            }
        }

        /// <summary>
        /// Checks a price list's date range against the full date passed in, then its day mask and
        /// time window only when ValidDays is above 127, so lists at or below 127 never get a time
        /// check.
        /// </summary>
        private bool ProductPriceListIsValid(PriceListDetails priceListDetails, DateTime date)
        {
            if (priceListDetails.PriceList.ValidFromDate != null && priceListDetails.PriceList.ValidToDate != null)
            {
                if (date < priceListDetails.PriceList.ValidFromDate || date > priceListDetails.PriceList.ValidToDate)
                {
                    return false;
                }
            }
            if (priceListDetails.PriceList.ValidDays > 127)
            {
                int dNow = (int)date.DayOfWeek;
                if ((priceListDetails.PriceList.ValidDays & ((int)Math.Pow(2, dNow))) == 0)
                {
                    return false;
                }
                // The time is formatted and parsed back so it and both list times land on today's
                // date and compare by time of day alone.
                String dNowTm = date.ToLongTimeString();
                if (Convert.ToDateTime(priceListDetails.PriceList.ValidFromTime) < Convert.ToDateTime(priceListDetails.PriceList.ValidToTime))
                {
                    if (Convert.ToDateTime(dNowTm) < Convert.ToDateTime(priceListDetails.PriceList.ValidFromTime) || Convert.ToDateTime(dNowTm) > Convert.ToDateTime(priceListDetails.PriceList.ValidToTime))
                    {
                        return false;
                    }
                }
                else
                {
                    // For a wrapping window such as 22:00 to 06:00 this rejects times strictly
                    // between the end and the start: 12:00 fails, while 23:00 and 05:00 pass.
                    if (Convert.ToDateTime(dNowTm) < Convert.ToDateTime(priceListDetails.PriceList.ValidFromTime) && Convert.ToDateTime(dNowTm) > Convert.ToDateTime("23:59") || Convert.ToDateTime(dNowTm) < Convert.ToDateTime(priceListDetails.PriceList.ValidFromTime) && Convert.ToDateTime(dNowTm) > Convert.ToDateTime(priceListDetails.PriceList.ValidToTime))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // Returns the base product price
        public PriceListDetails ProductBasePriceList(Products product, int departmentId, int? clientId, int? projectId, DateTime? dateTime)
        {
            // Get current department price list (for repriced jobs and campaign pricing)
            IQueryable<Departments> repoDepts = _ctx.Departments;
            // Older database schemas do not load Campaign, so dept.Campaign stays null and
            // UseCampaignPrices returns false.
            if (_ctx.NumericDbVersion >= 615090) //6.15.9
            {
                repoDepts = repoDepts.Include(opt => opt.Campaign);
            }
            // dept is null for an unknown id; UseCampaignPrices then returns false. A campaign row
            // matches on PriceListId equal to the campaign's Id and is not filtered by
            // RecordDeleted or checked by ProductPriceListIsValid.
            Departments dept = repoDepts.AsNoTracking().FirstOrDefault(opt => opt.Id == departmentId);

            //Check if department Campaign has a Pricelist that applies to this order
            if (UseCampaignPrices(product, dept))
            {
                //Look for a price referencing the product or product group
                return _ctx.PriceListDetails.Where(opt =>
                        opt.PriceListId == dept.Campaign.Id
                        && (opt.ProductId == product.Id || (opt.ProductId == null && opt.ProductGroupId == product.ProductGroupId))
                        && (opt.Type == (int)PriceListDetailType.ProductPrice || opt.Type == (int)PriceListDetailType.ProductGroupPrice)
                    )
                    .OrderByDescending(opt => opt.ProductId)
                    .ThenBy(opt => opt.ProductGroupId).FirstOrDefault();
            }

            // The advanced steps below run only when this setting reads "true" in any letter case.
            AppSettings _appSettings = new AppSettingsManager(_ctx).GetAppSetting("UseAdvancedPriceLists", 0, departmentId: departmentId);

            // Shared deferred filter for every later step: live rows on live lists, product or
            // group price types, matching the product, its group, or neither as a catch-all. A row
            // with no department, group or product and a zero value is excluded. Each step adds
            // its own list id and department filter.
            IQueryable<PriceListDetails> basePriceListDetails = _ctx.PriceListDetails.Include(opt => opt.PriceList).Where(opt =>
                opt.RecordDeleted == false
                && opt.PriceList.RecordDeleted == false
                && (opt.Type == (int)PriceListDetailType.ProductPrice || opt.Type == (int)PriceListDetailType.ProductGroupPrice)
                && (opt.ProductId == product.Id || (opt.ProductId == null && (opt.ProductGroupId == product.ProductGroupId || opt.ProductGroupId == null)))
                && (opt.DepartmentId.HasValue || opt.ProductGroupId.HasValue || opt.ProductId.HasValue || opt.Value != 0)
            );

            // First: Advanced project price lists
            if (_appSettings.Value.ToUpper() == "TRUE" && projectId != null)
            {
                // Advanced project lists are rows in ClientsProjectsPriceLists for this project
                // and department. The best row across all of them is chosen.
                List<int?> advPriceListIds = _ctx.ClientsProjectsPriceLists
                    .Where(opt =>
                        opt.ProjectId == projectId
                        && opt.DepartmentId == departmentId)
                    .Select(opt => opt.PriceListId).ToList();

                if (advPriceListIds.Count > 0)
                {
                    // Orders product-specific rows before group rows and those before department
                    // rows. Only this top row is validated; an invalid one sends the search to the
                    // next source, not to the next row.
                    PriceListDetails advPriceList = basePriceListDetails.Where(opt =>
                    advPriceListIds.Contains(opt.PriceListId)
                        && (opt.DepartmentId == departmentId || opt.DepartmentId == null)
                    )
                                        .OrderByDescending(opt => opt.ProductId)
                                        .ThenByDescending(opt => opt.ProductGroupId)
                                        .ThenByDescending(opt => opt.DepartmentId).FirstOrDefault();

                    if (advPriceList != null && ProductPriceListIsValid(advPriceList, DateTime.Now))
                    {
                        return advPriceList;
                    }
                }
            }
            // Second: Project/Quarry PriceList
            if (projectId != null)
            {
                // The project's default list id, or null when the project has none or does not
                // exist.
                int? projectPriceListId = _ctx.Projects
                    .Where(opt => opt.Id == projectId)
                    .Select(opt => opt.PriceListId).FirstOrDefault();

                if (projectPriceListId != null)
                {
                    PriceListDetails prjPriceList = basePriceListDetails.Where(opt =>
                        opt.PriceListId == projectPriceListId.Value
                        && (opt.DepartmentId == departmentId || opt.DepartmentId == null)
                    )
                    .OrderByDescending(opt => opt.ProductId)
                    .ThenByDescending(opt => opt.ProductGroupId)
                    .ThenByDescending(opt => opt.DepartmentId).FirstOrDefault();

                    if (prjPriceList != null && ProductPriceListIsValid(prjPriceList, DateTime.Now))
                    {
                        return prjPriceList;
                    }
                }
            }

            // Third: Client PriceList
            if (_appSettings.Value.ToUpper() == "TRUE" && clientId != null)
            {
                // Same as the advanced project step, keyed on the client instead.
                List<int?> advPriceListIds = _ctx.ClientsProjectsPriceLists
                    .Where(opt =>
                        opt.ClientId == clientId
                        && opt.DepartmentId == departmentId)
                    .Select(opt => opt.PriceListId).ToList();

                if (advPriceListIds.Count > 0)
                {
                    PriceListDetails advPriceList = basePriceListDetails.Where(opt =>
                    advPriceListIds.Contains(opt.PriceListId)
                        && (opt.DepartmentId == departmentId || opt.DepartmentId == null)
                    )
                                        .OrderByDescending(opt => opt.ProductId)
                                        .ThenByDescending(opt => opt.ProductGroupId)
                                        .ThenByDescending(opt => opt.DepartmentId).FirstOrDefault();
                    if (advPriceList != null && ProductPriceListIsValid(advPriceList, DateTime.Now))
                    {
                        return advPriceList;
                    }
                }
            }
            if (clientId != null)
            {
                // The client's default list, tried after both project sources.
                int? clientPriceListId = _ctx.Clients
                    .Where(opt => opt.Id == clientId)
                    .Select(opt => opt.PriceListId).FirstOrDefault();
                if (clientPriceListId != null)
                {
                    PriceListDetails cPriceList = basePriceListDetails.Where(opt =>
                        opt.PriceListId == clientPriceListId.Value
                        && (opt.DepartmentId == departmentId || opt.DepartmentId == null)
                    )
                    .OrderByDescending(opt => opt.ProductId)
                    .ThenByDescending(opt => opt.ProductGroupId)
                    .ThenByDescending(opt => opt.DepartmentId).FirstOrDefault();
                    if (cPriceList != null && ProductPriceListIsValid(cPriceList, DateTime.Now))
                    {
                        return cPriceList;
                    }
                }
            }

            // The department's own list is the last source.
            int? departmentPriceListId = _ctx.Departments
                .Where(opt => opt.Id == departmentId)
                .Select(opt => opt.PriceListId).FirstOrDefault();
            if (departmentPriceListId != null)
            {
                PriceListDetails dPriceList = basePriceListDetails.Where(opt =>
                    opt.PriceListId == departmentPriceListId.Value
                    && (opt.DepartmentId == departmentId || opt.DepartmentId == null)
                )
                .OrderByDescending(opt => opt.ProductId)
                .ThenByDescending(opt => opt.ProductGroupId)
                .ThenByDescending(opt => opt.DepartmentId).FirstOrDefault();
                if (dPriceList != null && ProductPriceListIsValid(dPriceList, DateTime.Now))
                {
                    return dPriceList;
                }
            }

            // No source matched; CalculateStandardPrice then falls back to the line's stored
            // ProductUnitPrice.
            return null;
        }

        private PriceDetails GetPrice(List<Func<Tuple<bool, decimal>>> functions)
        {
            // Starts a fresh result seeded with the product's list price. Functions take no
            // arguments and read the line directly; the first whose Item1 is true wins, and if
            // none succeeds the price is 0.
            PriceDetail = new PriceDetails
            {
                ProductUnitPrice = orderline.Product.UnitPrice
            };
            foreach (var func in functions)
            {
                var result = func();
                if (result.Item1) 
                {
                    PriceDetail.OrderLinePrice = result.Item2;
                    return PriceDetail;
                }
            }

            //none of the functions succeeded with the pricing
            PriceDetail.OrderLinePrice = 0;
            return PriceDetail;
        }

        /// <summary>
        /// Applies only when ManualUp is true, pricing the line's stored ProductUnitPrice (null as
        /// 0). It fails when CalcFormula is null or not handled by CalculatePrice.
        /// </summary>
        private Tuple<bool, decimal> CalculateManualPrice()
        {
            var priceTuple = new Tuple<bool, decimal>(false, 0);
            if (orderline.ManualUp == true)
            {
                priceTuple = CalculatePrice(orderline.ProductUnitPrice ?? 0);
                if (priceTuple.Item1)
                {
                    PriceDetail.Method = PricingMethod.Manual;
                }
            }

            if (priceTuple.Item1)
            {
                PriceDetail.Method = PricingMethod.Manual;
            }
            return priceTuple;
        }

        /*
         * This method calculates the ProductLimit price. To be used when a job has a ProductLimit specified
         */
        public Tuple<bool, decimal> CalculateProductLimitPrice()
        {
            var priceTuple = new Tuple<bool, decimal>(false, 0);
            if (IsValidProductLimit() == true)
            {
                var isMinTotalPriceIncluded = false;
                // Detects by method name whether CalculateMinTotalPrice is part of the sequence;
                // only then is the minimum-total rule applied here.
                foreach (Func<Tuple<bool, decimal>> r in PricingFunctions)
                {
                    if (r.Method.Name == "CalculateMinTotalPrice")
                    {
                        isMinTotalPriceIncluded = true;
                    }
                }
                // When the setting is exactly "True" the minimum is compared without tax;
                // otherwise the line's VAT percent is added first.
                decimal taxDivider = _appSettingsMgr.GetAppSetting("ProductMinTotalExcludesTax", false, departmentId: _departmentId).Value == "True" ? 0 : orderline.Vatpercent ?? 0;
                // With a zero deposit fee, or with no minimum-total step, the price is the deposit
                // fee rounded to two places.
                if (orderline.DepositFee == 0 || !isMinTotalPriceIncluded)
                {
                    priceTuple = new Tuple<bool, decimal>(true, decimal.Round(orderline.DepositFee ?? 0, 2, MidpointRounding.AwayFromZero));
                }
                else
                {
                    // Example: fee 80, VAT 25, minimum 120. 80 × 1.25 = 100 is below 120, so the
                    // price becomes 120 / 1.25 = 96.00.
                    if ((orderline.DepositFee * (1 + ((decimal)taxDivider / 100))) < orderline.Product.MinTotalPrice)
                    {
                        priceTuple = new Tuple<bool, decimal>(true, decimal.Round((decimal)orderline.Product.MinTotalPrice / (1 + ((decimal)taxDivider / 100)), 2, MidpointRounding.AwayFromZero));
                    }
                    else
                    {
                        priceTuple = new Tuple<bool, decimal>(true, decimal.Round(orderline.DepositFee ?? 0, 2, MidpointRounding.AwayFromZero));
                    }
                }
                // A valid product limit always succeeds, so later functions never run.
                PriceDetail.Method = PricingMethod.ProductLimit;
            }
            return priceTuple;
        }

        public Tuple<bool, decimal> CalculateMinTotalPrice()
        {
            var priceTuple = new Tuple<bool, decimal>(false, 0);

            /*
             * Makes sure not to intefere with Free Delivery waybills
             */
            if (orderline.Product.MinTotalPrice != 0 && orderline.Remarks != "FreeDelivery")
            {
                decimal taxDivider = _appSettingsMgr.GetAppSetting("ProductMinTotalExcludesTax", false, departmentId: _departmentId).Value == "True" ? 0 : orderline.Vatpercent ?? 0;
                if (IsValidProductLimit())
                {
                    if ((orderline.DepositFee * (1 + ((decimal)taxDivider / 100))) < orderline.Product.MinTotalPrice)
                    {
                        priceTuple = new Tuple<bool, decimal>(true, decimal.Round((decimal)orderline.Product.MinTotalPrice / (1 + ((decimal)taxDivider / 100)), 2, MidpointRounding.AwayFromZero));
                    }
                }
                else
                {
                    // CalculateStandardPrice runs for its side effects too: it sets
                    // PriceDetail.ProductUnitPrice and, on success, Method to Standard. A failed
                    // standard price counts as 0, so any positive minimum then applies. Example:
                    // standard 40 with VAT 25 gives 50, below 120, so the price is 96.00.
                    decimal sTotal = CalculateStandardPrice().Item2 * (1 + ((decimal)taxDivider / 100));
                    if (sTotal < orderline.Product.MinTotalPrice)
                    {
                        priceTuple = new Tuple<bool, decimal>(true, decimal.Round((decimal)orderline.Product.MinTotalPrice / (1 + ((decimal)taxDivider / 100)), 2, MidpointRounding.AwayFromZero));
                    }
                }
                // Method is set only when the minimum applies; otherwise this returns false and
                // the next function runs.
                if (priceTuple.Item1)
                {
                    PriceDetail.Method = PricingMethod.MinOrderPrice;
                }
            }
            return priceTuple;
        }

        private Tuple<bool, decimal> CalculateStandardPrice()
        {
            decimal standardPrice = 0.0m;
            // With ManualUp null neither block below runs, and the product's unconverted UnitPrice
            // is priced.
            decimal unitPrice = orderline.Product.UnitPrice;
            var converter = new TelretiaConversions(_ctx);

            if (orderline.ManualUp == false)
            {
                //Use advanced pricelists if the product/client combination exists
                PriceListDetails pld = ProductBasePriceList(orderline.Product, orderline.Order.DepartmentId, orderline.Order.ClientId, orderline.Order.ProjectId, DateTime.Now);

                if (pld != null)
                {
                    //Convert Price to Orderline Unit
                    if (orderline.Product.Unit2 != null && orderline.Product.PriceOnSecondUnit == true)
                    {
                        if (orderline.Product.Unit2.Category == (int)UnitCategory.Weight)
                        {
                            standardPrice = converter.PriceToDefaultMU(unitPrice, orderline.Product.Unit2);
                        }
                        else
                        {
                            standardPrice = pld.CostPrice;
                        }
                    }
                    else
                    {
                        if (orderline.Product.Unit.Category == (int)UnitCategory.Weight)
                        {
                            standardPrice = converter.PriceToDefaultMU(unitPrice, orderline.Product.Unit);
                        }
                        else
                        {
                            standardPrice = pld.CostPrice;
                        }
                    }

                    PriceDetail.ProductUnitPrice = standardPrice;
                }
                else
                {
                    // With no price-list row the line's stored ProductUnitPrice is the base.
                    PriceDetail.ProductUnitPrice = orderline.ProductUnitPrice ?? 0;
                }

                if (orderline.DiscountType == (int)DiscountTypes.Percentage)
                {
                    // Percentage discount rounded to 8 places: base 200 with value 10 gives 180.
                    unitPrice = pld == null ? unitPrice = Math.Round((orderline.ProductUnitPrice ?? 0) - ((orderline.ProductUnitPrice ?? 0) * (decimal)orderline.DiscountValue / 100), 8) : unitPrice = Math.Round(standardPrice - (standardPrice * (decimal)orderline.DiscountValue / 100), 8);
                }
                else
                {
                    // Any other DiscountType subtracts DiscountValue as an amount: 200 − 15 = 185,
                    // and a null value subtracts nothing.
                    unitPrice = pld == null ? unitPrice = ((orderline.ProductUnitPrice ?? 0) - (orderline.DiscountValue ?? 0)) : unitPrice = standardPrice - (orderline.DiscountValue ?? 0);
                }
            }
            // With ManualUp true the block above is skipped, so this fires when the product's
            // UnitPrice equals the line's stored price. That price is then converted to the
            // default measuring unit.
            if (orderline.ManualUp == true && unitPrice == orderline.ProductUnitPrice)
            {
                //Convert Product price to Orderline Unit
                if (orderline.Product.PriceOnSecondUnit == true)
                {
                    unitPrice = converter.PriceToDefaultMU(orderline.Product.UnitPrice, orderline.Product.Unit2);
                }
                else
                {
                    unitPrice = converter.PriceToDefaultMU(orderline.Product.UnitPrice, orderline.Product.Unit);
                }
            }

            // CalculatePrice multiplies by the quantity from CalcFormula; Method is set only on
            // success.
            Tuple<bool, decimal> priceTuple = CalculatePrice(unitPrice);
            if (priceTuple.Item1)
            {
                PriceDetail.Method = PricingMethod.Standard;
            }
            return priceTuple;
        }

        private Tuple<bool, decimal> CalculateOrderMinimumPrice()
        {
            var priceTuple = new Tuple<bool, decimal>(false, 0);
            if (orderline.Order != null && orderline.Order.Department != null)
            {
                // The charge only decides whether this step runs. An unparsable or zero value
                // makes it fail, and the charge itself never enters the price.
                var configMinimumTicketCharge = _appSettingsMgr.GetAppSetting("MinimumTicketCharge", 0, departmentId: _departmentId);
                decimal minimumTicketCharge = 0;
                decimal.TryParse(configMinimumTicketCharge.Value, out minimumTicketCharge);
                if (minimumTicketCharge != 0)
                {
                    var pricingFunctions = new List<Func<Tuple<bool, decimal>>>();
                    // Collects the functions after this one in the sequence and prices the line
                    // with them. The step then succeeds with their result, or with 0 when none of
                    // them succeeds.
                    for (int i = PricingFunctions.IndexOf(CalculateOrderMinimumPrice) + 1; i < PricingFunctions.Count; i++)
                    {
                        pricingFunctions.Add(PricingFunctions[i]);
                    }
                    // The nested GetPrice replaces PriceDetail, so the OrderMin method set below
                    // lands on the new instance that the outer GetPrice returns.
                    PriceDetails pd = GetPrice(pricingFunctions);
                    priceTuple = new Tuple<bool, decimal>(true, pd.OrderLinePrice);
                }
            }
            if (priceTuple.Item1)
            {
                PriceDetail.Method = PricingMethod.OrderMin;
            }
            return priceTuple;
        }

        private Tuple<bool, decimal> CalculatePrice(decimal unitPrice)
        {
            decimal weightToUse = 0;
            // A null CalcFormula, or a value no case handles, returns failure so the caller moves
            // to the next function.
            if (orderline.CalcFormula != null)
            {
                switch (orderline.CalcFormula)
                {
                    case 0:
                        // The unit category comes from the chosen unit when set, else Unit2 when
                        // the product prices on its second unit, else Unit.
                        var unitCategory = orderline.ChosenUnitId != null ? (UnitCategory)orderline.ChosenUnit.Category : orderline.Product.PriceOnSecondUnit == true ? (UnitCategory)orderline.Product.Unit2.Category : (UnitCategory)orderline.Product.Unit.Category;
                        if (unitCategory == UnitCategory.Weight)
                        {
                            if (orderline.Product.Category == (int)ProductCategory.Commodity)
                            {
                                // Net weight is the scale difference minus the adjustment.
                                // Example: S1 30000, S2 12000, adjustment 500, rejected 2% gives
                                // 18000 − 500 = 17500, minus 2% of 18000 (360), which is 17140.
                                weightToUse = Math.Abs((orderline.S1Weight ?? 0) - (orderline.S2Weight ?? 0)) - (orderline.AdjustmentWeight ?? 0);
                                // Made non-negative only when the setting reads exactly "False".
                                if (_appSettingsMgr.GetAppSetting("AllowNegativeNetWeights", false, departmentId: _departmentId).Value == "False")
                                {
                                    weightToUse = Math.Abs(weightToUse);
                                }
                                weightToUse -= Math.Round(Math.Abs((orderline.S1Weight ?? 0) - (orderline.S2Weight ?? 0)) * (orderline.RejectedPercent ?? 0) / 100, 2);
                            }
                            // Non-commodity products in a weight unit keep weight 0, so the price
                            // is 0 but still reported as success.
                            return new Tuple<bool, decimal>(true, (decimal)(weightToUse * unitPrice));
                        }
                        else
                        {
                            // Other unit categories multiply the quantity by the unit price.
                            return new Tuple<bool, decimal>(true, (decimal)(orderline.M3stk ?? 0) * unitPrice);
                        }
                    case (int)CalcFormulas.M3_Per_StockAmount_Per_Ton:
                    case (int)CalcFormulas.Tons_Per_StockAmount_Per_Ton:
                    case (int)CalcFormulas.StockAmount_Per_Unit2Qty:
                    case (int)CalcFormulas.Unit2Qty_Per_Unit2Qty:
                        return new Tuple<bool, decimal>(true, (decimal)(orderline.M3stk ?? 0) * unitPrice);
                    case (int)CalcFormulas.DefaultMU_Per_Unit2Qty:
                    case (int)CalcFormulas.Unit2Qty_Per_DefaultMU:
                        // These formulas take the unit price as the line total.
                        return new Tuple<bool, decimal>(true, (decimal)(unitPrice));
                    case (int)CalcFormulas.DefaultMU_Per_AdjustmentWeight:
                    case (int)CalcFormulas.Unit2Qty_Per_AdjustmentWeight:
                        return new Tuple<bool, decimal>(true, (decimal)(unitPrice * (orderline.M3stk ?? 0) * (orderline.AdjustmentWeight ?? 0)));
                    case (int)CalcFormulas.DefaultMU_Per_PercentageBaseAmount:
                    case (int)CalcFormulas.Unit2Qty_Per_PercentageBaseAmount:
                        // Sums BaseAmount over the order's non-deleted commodity lines and treats
                        // unitPrice as a percentage of it: a base of 10000 at 5 gives 500.
                        decimal percRepriceBaseAmount = 0;
                        foreach (OrderLines ol in orderline.Order.OrderLines)
                        {
                            if (ol.ProductCategory == (int)ProductCategory.Commodity)
                            {
                                percRepriceBaseAmount += ol.RecordDeleted == true ? 0 : (ol.BaseAmount ?? 0);
                            }
                        }
                        percRepriceBaseAmount = (decimal)(percRepriceBaseAmount * ((decimal)unitPrice / 100));
                        return new Tuple<bool, decimal>(true, percRepriceBaseAmount);
                }
            }
            return new Tuple<bool, decimal>(false, 0);
        }

        private void CreatePricingFunctions()
        {
            // Rebuilt from scratch, so a call replaces any earlier sequence.
            PricingFunctions = new List<Func<Tuple<bool, decimal>>>();
            if (string.IsNullOrEmpty(orderline.Order.PriceStructure))
            {
                // An empty structure defaults to every PricingMethod value and is written back
                // onto the order.
                orderline.Order.PriceStructure = string.Join(',', (int[])Enum.GetValues(typeof(PricingMethod)));
            }
            // Entries must be integers, or int.Parse throws. Values without a case are ignored,
            // and repeated values add the function again.
            var priceStructureArray = orderline.Order.PriceStructure.Split(",");
            foreach (var pricingMethod in priceStructureArray)
            {
                switch ((PricingMethod)int.Parse(pricingMethod))
                {
                    case PricingMethod.Manual:
                        PricingFunctions.Add(CalculateManualPrice);
                        break;
                    case PricingMethod.ProductLimit:
                        PricingFunctions.Add(CalculateProductLimitPrice);
                        break;
                    case PricingMethod.MinOrderPrice:
                        PricingFunctions.Add(CalculateMinTotalPrice);
                        break;
                    case PricingMethod.OrderMin:
                        PricingFunctions.Add(CalculateOrderMinimumPrice);
                        break;
                    case PricingMethod.Standard:
                        PricingFunctions.Add(CalculateStandardPrice);
                        break;
                }
            }
        }

        private bool IsValidProductLimit()
        {
            // BusinessType must parse as an integer; otherwise int.Parse throws.
            var bsTypei = int.Parse(_appSettingsMgr.GetAppSetting("BusinessType", 0, departmentId: _departmentId).Value);
            BusinessTypes bsType = (BusinessTypes)bsTypei;
            // A limit applies only to commodity products on an order with a non-zero
            // ProductLimitId.
            if (orderline.Order != null && orderline.Order.ProductLimitId != null && orderline.Order.ProductLimitId != 0 && orderline.Product.Category == (int)ProductCategory.Commodity)
            {
                if (orderline.Product.Unit.Category == (int)UnitCategory.Weight)
                {
                    // It also needs a weight base unit, a product not priced on its second unit
                    // (null does not count), and a quarry business type.
                    if (orderline.Product.PriceOnSecondUnit == false && bsType == BusinessTypes.Quarry)
                    {
                        // A limit with ProductId 0 covers any product; otherwise it must match the
                        // line's product.
                        if (orderline.Order.ProductLimit.ProductId != 0)
                        {
                            return orderline.Order.ProductLimit.ProductId == orderline.ProductId;
                        }
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
