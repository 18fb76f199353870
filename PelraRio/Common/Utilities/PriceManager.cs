/*
 * Prices one order line by running a chain of pricing strategies in order and taking the first
 * that reports success. The order's PriceStructure is a comma-separated list of PricingMethod
 * numbers, and it becomes the ordered delegate list that GetPrice walks. Each strategy returns a
 * (handled, amount) pair and writes its PricingMethod, and sometimes a unit price, into the shared
 * PriceDetail. The standard strategy finds a base price list row by trying campaign, project,
 * client and department lists in turn. CalculatePrice then turns a unit price into a line amount
 * using a quantity chosen by the line's calculation formula. A line must be set, through the first
 * constructor or SetOrderline, before GetPrice is called.
 */
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.Enums.General;
using PelraRio.Common.Enums.Pricing;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRio.Common.Utilities
{
    /// <summary>
    /// Holds state: one current order line, its strategy chain and the PriceDetail that the last
    /// GetPrice produced, so an instance prices one line at a time.
    /// </summary>
    public class PriceManager
    {
        private readonly WeighingSystemContext _ctx;
        /// <summary>
        /// Every strategy reads this line and its navigation properties (Product, units, Order,
        /// ProductLimit, OrderLines), so those must be loaded. It stays null after the second
        /// constructor until SetOrderline succeeds.
        /// </summary>
        private OrderLines orderline;
        /// <summary>
        /// Ordered strategies built from the order's PriceStructure. Item1 of each result says
        /// whether the strategy applied, and Item2 is the line amount.
        /// </summary>
        private List<Func<Tuple<bool, decimal>>> PricingFunctions;
        private int? _departmentId;
        public PriceManagerSettings Configuration { get; set; }
        /// <summary>
        /// Replaced at the start of every GetPrice run, so a reference taken before a call does not
        /// see that call's result.
        /// </summary>
        public PriceDetails PriceDetail { get; private set; }

        /// <summary>
        /// The line's Order must already be loaded, because CreatePricingFunctions reads and may
        /// write Order.PriceStructure here.
        /// </summary>
        public PriceManager(ref OrderLines m_OrderLine, WeighingSystemContext ctx, PriceManagerSettings config)
        {
            _ctx = ctx;
            Configuration = config;
            orderline = m_OrderLine;
            PriceDetail = new PriceDetails();
            CreatePricingFunctions();
        }

        /// <summary>
        /// Leaves the line and the strategy list unset, so SetOrderline has to run before GetPrice.
        /// </summary>
        public PriceManager(WeighingSystemContext ctx, PriceManagerSettings config)
        {
            _ctx = ctx;
            PriceDetail = new PriceDetails();
            Configuration = config;
        }

        /// <summary>
        /// Loads the line untracked but with identity resolution, so this line and its copy inside
        /// Order.OrderLines are one object. The includes supply what IsValidProductLimit,
        /// CalculateStandardPrice and CalculatePrice read.
        /// </summary>
        public bool SetOrderline(int orderLineId)
        {
            var line = _ctx.OrderLines.AsNoTrackingWithIdentityResolution()
                .Include(opt => opt.Product.Unit)
                .Include(opt => opt.Product.Unit2)
                .Include(opt => opt.Order.ProductLimit)
                .Include(opt => opt.Order.Department)
                // The percentage surcharge formula sums the order's other lines.
                .Include(opt => opt.Order.OrderLines)
                .FirstOrDefault(opt => opt.Id == orderLineId);
            // An unknown id returns false and keeps the previously set line, detail and chain
            // unchanged.
            if (line == null)
            {
                return false;
            }
            orderline = line;

            // Resets the detail and rebuilds the chain, because each line's order may carry a
            // different price structure.
            PriceDetail = new PriceDetails();
            CreatePricingFunctions();

            return true;
        }
        /// <summary>
        /// Runs the full chain built for the current line.
        /// </summary>
        public PriceDetails GetPrice()
        { 
            return GetPrice(PricingFunctions);
        }
        /// <summary>
        /// Returns true only when the department has a campaign and the current moment passes its
        /// date range, daily time window and weekday mask. Any exception, including a null
        /// department or an unparsable time, yields false.
        /// </summary>
        private bool UseCampaignPrices(Products product, Departments dept)
        {
            try
            {
                if (dept.Campaign == null) return false;
                // Only the time-of-day parts of these two values are used below. Each is
                // re-anchored to today's date.
                DateTime campaignStart = Convert.ToDateTime(dept.Campaign.ValidFromTime);
                DateTime campaignEnd = Convert.ToDateTime(dept.Campaign.ValidToTime);
                DateTime now = DateTime.Now;
                // The date range applies only when both ends are set. It is compared against the
                // dates' midnight values.
                if ((dept.Campaign.ValidFromDate != null) && (dept.Campaign.ValidToDate != null))
                {
                    if ((now < dept.Campaign.ValidFromDate.Value.Date) || (now > dept.Campaign.ValidToDate.Value.Date)) return false;
                }
                // A start later than the end marks a window that crosses midnight. For 23:00 to
                // 07:00, 02:00 passes through the after-midnight test, 23:30 passes the
                // before-midnight test, and 12:00 fails both and returns false.
                if (now.Date.Add(campaignStart.TimeOfDay) > now.Date.Add(campaignEnd.TimeOfDay))
                {
                    // 23:00 -> 07:00
                    if (((now < now.Date.Add(campaignStart.TimeOfDay) || now > now.Date.Add(campaignEnd.TimeOfDay))) && (now >= now.Date.Add(campaignStart.TimeOfDay) && now <= now.Date.AddDays(1)) == false && (now >= now.Date && now <= now.Date.Add(campaignEnd.TimeOfDay)) == false) return false;
                }
                else if ((now < now.Date.Add(campaignStart.TimeOfDay) || now > now.Date.Add(campaignEnd.TimeOfDay))) return false;
                // The weekday check runs only when ValidDays exceeds 127. Bit n stands for
                // DayOfWeek n, with Sunday as 0, so Monday tests the bit worth 2.
                if (dept.Campaign.ValidDays > 127)
                {
                    int dayOfTheWeek = (int)now.DayOfWeek;
                    if ((dept.Campaign.ValidDays & (Convert.ToInt32(Math.Pow(2, dayOfTheWeek)))) == 0) return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Checks a list row's own price list against the given moment. The date range applies only
        /// when both ends are set and is compared with the full DateTime. The weekday and
        /// time-of-day checks run only when ValidDays exceeds 127.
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
                int dayOfTheWeek = (int)date.DayOfWeek;
                if ((priceListDetails.PriceList.ValidDays & Convert.ToInt32(Math.Pow(2, dayOfTheWeek))) == 0)
                {
                    return false;
                }
                // The moment is turned into a long time string and parsed back, which puts it on
                // today's date like the parsed From and To times, so only clock times are
                // compared.
                string now = date.ToLongTimeString();
                // A start before the end is a same-day window. For 08:00 to 16:00, a time of 17:00
                // is rejected.
                if (Convert.ToDateTime(priceListDetails.PriceList.ValidFromTime) < Convert.ToDateTime(priceListDetails.PriceList.ValidToTime))
                {
                    if (Convert.ToDateTime(now) < Convert.ToDateTime(priceListDetails.PriceList.ValidFromTime) ||
                        Convert.ToDateTime(now) > Convert.ToDateTime(priceListDetails.PriceList.ValidToTime))
                    {
                        return false;
                    }
                }
                else if (Convert.ToDateTime(now) < Convert.ToDateTime(priceListDetails.PriceList.ValidFromTime) &&
                           Convert.ToDateTime(now) > Convert.ToDateTime("23:59") ||
                         Convert.ToDateTime(now) < Convert.ToDateTime(priceListDetails.PriceList.ValidFromTime) &&
                           Convert.ToDateTime(now) > Convert.ToDateTime(priceListDetails.PriceList.ValidToTime))
                {
                    // Here the start is not before the end. For 22:00 to 06:00, a time of 12:00
                    // lies after the end and before the start, so it is rejected.
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Finds the price list row for a product. A valid campaign wins outright. After that the
        /// order is advanced project lists, the project's list, advanced client lists, the client's
        /// list and then the department's list. Each source contributes only its top-ordered row.
        /// If that row fails ProductPriceListIsValid, the next source is tried rather than the next
        /// row. Null means no source produced a valid row.
        /// </summary>
        public PriceListDetails ProductBasePriceList(Products product, int departmentId, int? clientId, int? projectId, DateTime? dateTime)
        {
            IQueryable<Departments> Departments;
            // The Campaign navigation is included only at or above this database version number;
            // below it, the department is loaded without its campaign.
            if (_ctx.NumericDbVersion >= 615090)
            {
                Departments = _ctx.Departments.Include(opt => opt.Campaign);
            }
            else
            {
                Departments = _ctx.Departments;
            }
            // A missing department leaves this null. UseCampaignPrices then returns false through
            // its catch, and the department list lookup below finds no id.
            Departments dept = Departments.AsNoTracking().FirstOrDefault(opt => opt.Id == departmentId);
            if (UseCampaignPrices(product, dept))
            {
                // Campaign rows are matched by product or product group and ignore deletion flags
                // and the price list's own validity.
                return _ctx.PriceListDetails.Where(opt => opt.PriceListId == dept.Campaign.Id && (opt.ProductId == product.Id || opt.ProductId == null && opt.ProductGroupId == product.ProductGroupId) && (opt.Type == (int)PriceListType.OrdinaryPrice || opt.Type == (int)PriceListType.DiscountedPrice)).OrderByDescending(opt => opt.ProductId).ThenByDescending(opt => opt.ProductGroupId).FirstOrDefault();
            }
            // The shared base query is composed here and only run by each branch's FirstOrDefault.
            // It keeps non-deleted ordinary or discounted rows on non-deleted lists that match the
            // product, its group, or neither. The last condition drops rows with no department,
            // group or product and a zero value.
            IQueryable<PriceListDetails> productPriceListDetails = _ctx.PriceListDetails.Include(opt => opt.PriceList)
                .Where(opt => opt.RecordDeleted == false &&
                              opt.PriceList.RecordDeleted == false &&
                              (opt.Type == (int)PriceListType.OrdinaryPrice || opt.Type == (int)PriceListType.DiscountedPrice) &&
                              (opt.ProductId == product.Id || opt.ProductId == null && (opt.ProductGroupId == product.ProductGroupId || opt.ProductGroupId == null)) &&
                              (opt.DepartmentId.HasValue || opt.ProductGroupId.HasValue || opt.ProductId.HasValue || opt.Value != 0));
            // Advanced lists apply only when the setting is on and a project is given. Their ids
            // are materialised first so Contains can filter the row query.
            if (Configuration.UseAdvancedPriceLists && projectId != null)
            {
                List<int?> advPriceListIds = _ctx.ClientsProjectsPriceLists.Where(opt => opt.ProjectId == projectId && opt.DepartmentId == departmentId && opt.RecordDeleted == false).Select(opt => opt.PriceListId).ToList();
                if (advPriceListIds.Count > 0)
                {
                    // Rows are ordered descending by product id, then group id, then department
                    // id, and only the first one is kept.
                    var item = productPriceListDetails.Where(opt => advPriceListIds.Contains(opt.PriceListId) && (opt.DepartmentId == departmentId || opt.DepartmentId == null))
                                                    .OrderByDescending(opt => opt.ProductId)
                                                    .ThenByDescending(opt => opt.ProductGroupId)
                                                    .ThenByDescending(opt => opt.DepartmentId)
                                                    .FirstOrDefault();
                    if (item != null)
                    {
                        // Validity is checked against the current time.
                        if (ProductPriceListIsValid(item, DateTime.Now))
                        {
                            return item;
                        }
                    }
                }
            }
            // This is the project's single assigned list, tried after the advanced project lists.
            if (projectId != null)
            {
                var projectPriceListId = _ctx.Projects.Where(opt => opt.Id == projectId).Select(opt => opt.PriceListId).FirstOrDefault();

                if (projectPriceListId != null)
                {
                    var item = productPriceListDetails.Where(opt => opt.PriceListId == projectPriceListId && (opt.DepartmentId == departmentId || opt.DepartmentId == null))
                                                    .OrderByDescending(opt => opt.ProductId)
                                                    .ThenByDescending(opt => opt.ProductGroupId)
                                                    .ThenByDescending(opt => opt.DepartmentId)
                                                    .FirstOrDefault();
                    if (item != null)
                    {
                        if (ProductPriceListIsValid(item, DateTime.Now))
                        {
                            return item;
                        }
                    }
                }
            }
            // Advanced lists are matched by client and department, tried after both project
            // sources.
            if (Configuration.UseAdvancedPriceLists && clientId != null)
            {
                List<int?> advPriceListIds = _ctx.ClientsProjectsPriceLists.Where(opt => opt.ClientId == clientId && opt.DepartmentId == departmentId && opt.RecordDeleted == false).Select(opt => opt.PriceListId).ToList();
                if (advPriceListIds.Count > 0)
                {
                    var item = productPriceListDetails.Where(opt => advPriceListIds.Contains(opt.PriceListId) && (opt.DepartmentId == departmentId || opt.DepartmentId == null)).OrderByDescending(opt => opt.ProductId).ThenByDescending(opt => opt.ProductGroupId).ThenByDescending(opt => opt.DepartmentId).FirstOrDefault();
                    if (item != null)
                    {
                        if (ProductPriceListIsValid(item, DateTime.Now))
                        {
                            return item;
                        }
                    }
                }
            }
            // This is the client's single assigned list.
            if (clientId != null)
            {
                var clientPriceListId = _ctx.Clients.Where(opt => opt.Id == clientId).Select(opt => opt.PriceListId).FirstOrDefault();
                if (clientPriceListId != null)
                {
                    var item = productPriceListDetails.Where(opt => opt.PriceListId == clientPriceListId && (opt.DepartmentId == departmentId || opt.DepartmentId == null)).OrderByDescending(opt => opt.ProductId).ThenByDescending(opt => opt.ProductGroupId).ThenByDescending(opt => opt.DepartmentId).FirstOrDefault();
                    if (item != null)
                    {
                        if (ProductPriceListIsValid(item, DateTime.Now))
                        {
                            return item;
                        }
                    }
                }
            }

            // The department's own list is the last source tried.
            var departmentPriceListId = _ctx.Departments.Where(opt => opt.Id == departmentId).Select(opt => opt.PriceListId).FirstOrDefault();
            if (departmentPriceListId != null)
            {
                var item = productPriceListDetails.Where(opt => opt.PriceListId == departmentPriceListId && (opt.DepartmentId == departmentId || opt.DepartmentId == null)).OrderByDescending(opt => opt.ProductId).ThenByDescending(opt => opt.ProductGroupId).ThenByDescending(opt => opt.DepartmentId).FirstOrDefault();
                if (item != null)
                {
                    if (ProductPriceListIsValid(item, DateTime.Now))
                    {
                        return item;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Starts a fresh PriceDetail with the product's unit price, then invokes the given
        /// strategies in order. The first that returns true supplies OrderLinePrice and ends the
        /// run. Strategies write Method and ProductUnitPrice into the new PriceDetail while they
        /// run.
        /// </summary>
        private PriceDetails GetPrice(List<Func<Tuple<bool, decimal>>> functions)
        {
            #region Product unit price
            PriceDetail = new PriceDetails()
            {
                ProductUnitPrice = orderline.Product.UnitPrice,
            };
            #endregion
            #region Order line price
            foreach (var function in functions)
            {
                Tuple<bool, decimal> funcResponse = function.Invoke();
                if (funcResponse.Item1)
                {
                    PriceDetail.OrderLinePrice = funcResponse.Item2;
                    return PriceDetail;
                }
            }
            // When no strategy applies, the amount is 0 and Method keeps its default.
            PriceDetail.OrderLinePrice = default;
            #endregion
            return PriceDetail;
        }
        /// <summary>
        /// Applies only when ManualUp is true. It prices the line's own stored unit price through
        /// CalculatePrice, so it fails when the line has no recognised calculation formula.
        /// </summary>
        private Tuple<bool, decimal> CalculateManualPrice()
        {
            Tuple<bool, decimal> output = Tuple.Create(false, decimal.Zero);
            if (orderline.ManualUp.GetValueOrDefault())
            {
                output = CalculatePrice(orderline.ProductUnitPrice.GetValueOrDefault());
                if (output.Item1)
                {
                    PriceDetail.Method = PricingMethod.ManualPrice;
                    // The line keeps its manual unit price, not the product's.
                    PriceDetail.ProductUnitPrice = orderline.ProductUnitPrice.GetValueOrDefault();
                }
            }
            if (output.Item1)
            {
                PriceDetail.Method = PricingMethod.ManualPrice;
            }

            return output;
        }
        /// <summary>
        /// Used when a product limit applies. The amount is the line's DepositFee rounded to 2
        /// places. When the chain also contains the minimum-total strategy and the fee is non-zero,
        /// the product's minimum total is enforced as well.
        /// </summary>
        public Tuple<bool, decimal> CalculateProductLimitPrice()
        {
            Tuple<bool, decimal> output = Tuple.Create(false, decimal.Zero);
            if (IsValidProductLimit())
            {
                bool hasMinTotalPrice = false;
                // The minimum-total strategy is found by the delegate's method name, so its
                // position in the chain does not matter.
                foreach (var f in PricingFunctions)
                {
                    if (f.Method.Name == nameof(CalculateMinTotalPrice))
                    {
                        hasMinTotalPrice = true;
                    }
                }

                // With ProductMinTotalExcludesTax set, the minimum is compared without VAT.
                decimal taxPercentage = Configuration.ProductMinTotalExcludesTax ? 0 : orderline.Vatpercent.GetValueOrDefault();
                if (orderline.DepositFee == 0 || !hasMinTotalPrice)
                {
                    // Rounding is away from zero, so 10.005 becomes 10.01.
                    output = Tuple.Create(true, Math.Round(orderline.DepositFee.GetValueOrDefault(), 2, MidpointRounding.AwayFromZero));
                }
                else
                {
                    // Example with fee 80, VAT 25 and minimum 125: 80 × 1.25 = 100 is below 125,
                    // so the amount is 125 / 1.25 = 100.00. A null fee fails this comparison and
                    // ends as 0.00 in the else branch.
                    if (orderline.DepositFee * (1 + taxPercentage / 100) < orderline.Product.MinTotalPrice)
                    {
                        output = Tuple.Create(true, Math.Round((decimal)(orderline.Product.MinTotalPrice / (1 + taxPercentage / 100)), 2, MidpointRounding.AwayFromZero));
                    }
                    else
                    {
                        output = Tuple.Create(true, Math.Round(orderline.DepositFee.GetValueOrDefault(), 2, MidpointRounding.AwayFromZero));
                    }

                }
                PriceDetail.Method = PricingMethod.ProductLimitPrice;
            }
            return output;
        }
        /// <summary>
        /// Succeeds only when the product has a minimum total, the line's remarks are not
        /// "FreeDelivery", and the gross amount falls below that minimum. Otherwise it returns
        /// false so later strategies run.
        /// </summary>
        public Tuple<bool, decimal> CalculateMinTotalPrice()
        {
            Tuple<bool, decimal> output = Tuple.Create(false, decimal.Zero);
            if (orderline.Product.MinTotalPrice != 0 && orderline.Remarks != "FreeDelivery")
            {
                decimal taxPercentage = Configuration.ProductMinTotalExcludesTax ? 0 : orderline.Vatpercent.GetValueOrDefault();
                if (IsValidProductLimit())
                {
                    // Under a product limit the deposit fee is the amount tested.
                    if (orderline.DepositFee * (1 + taxPercentage / 100) < orderline.Product.MinTotalPrice)
                    {
                        output = Tuple.Create(true, Math.Round((decimal)(orderline.Product.MinTotalPrice / (1 + taxPercentage / 100)), 2, MidpointRounding.AwayFromZero));
                    }
                }
                else if (CalculateStandardPrice().Item2 * (1 + taxPercentage / 100) < orderline.Product.MinTotalPrice)
                {
                    // Otherwise the standard price is computed just for this test. Its writes to
                    // PriceDetail, Method Normal and ProductUnitPrice, remain even when the
                    // minimum does not apply.
                    output = Tuple.Create(true, Math.Round((decimal)(orderline.Product.MinTotalPrice / (1 + taxPercentage / 100)), 2, MidpointRounding.AwayFromZero));
                }
                if (output.Item1)
                {
                    PriceDetail.Method = PricingMethod.ProductMinimumPrice;
                }
            }
            return output;
        }
        /// <summary>
        /// Starts from the product's unit price. The price list lookup and discount run only when
        /// ManualUp is exactly false, so a null flag keeps the product's unit price.
        /// </summary>
        private Tuple<bool, decimal> CalculateStandardPrice()
        {
            decimal taxAmount = 0.0M;
            decimal price = orderline.Product.UnitPrice;
            TelretiaConversions conversionHelper = new TelretiaConversions(_ctx, null, null);

            if (orderline.ManualUp == false)
            {
                var item = ProductBasePriceList(orderline.Product, orderline.Order.DepartmentId, orderline.Order.ClientId, orderline.Order.ProjectId, DateTime.Now);
                if (item != null)
                {
                    // The list value is taken in the product's second unit when it has one and
                    // prices on it; otherwise the primary unit is used. Mass units go through
                    // PriceToDefaultMU.
                    if (orderline.Product.Unit2 != null && orderline.Product.PriceOnSecondUnit.GetValueOrDefault())
                    {
                        if (orderline.Product.Unit2.Category == (int)UnitCategory.Mass)
                        {
                            taxAmount = conversionHelper.PriceToDefaultMU(item.Value, orderline.Product.Unit2);
                        }
                        else
                        {
                            taxAmount = item.Value;
                        }
                    }
                    else
                    {
                        if (orderline.Product.Unit.Category == (int)UnitCategory.Mass)
                        {
                            taxAmount = conversionHelper.PriceToDefaultMU(item.Value, orderline.Product.Unit);
                        }
                        else
                        {
                            taxAmount = item.Value;
                        }
                    }
                    // taxAmount holds the unit price taken from the list row, and that becomes the
                    // reported unit price.
                    PriceDetail.ProductUnitPrice = taxAmount;
                }
                else
                {
                    // With no list row, the line's stored unit price is used, and a null price
                    // counts as 0.
                    PriceDetail.ProductUnitPrice = orderline.ProductUnitPrice.GetValueOrDefault();
                }
                // A percentage discount is rounded to 8 places; for example, 200 with 15 gives
                // 170. Any other discount type subtracts a fixed amount, so 200 less 15 gives 185,
                // and a null discount subtracts 0.
                if (orderline.DiscountType == (int)TypeOfDiscount.PercentageDiscount)
                {
                    price = item == null ? Math.Round(orderline.ProductUnitPrice.GetValueOrDefault() - 
                                                      orderline.ProductUnitPrice.GetValueOrDefault() * 
                                                      orderline.DiscountValue.Value / 100, 8) : Math.Round(taxAmount - 
                                                                                                           taxAmount *
                                                                                                           orderline.DiscountValue.Value / 100, 8);
                }
                else
                {
                    price = item == null ? orderline.ProductUnitPrice.GetValueOrDefault() - 
                                           orderline.DiscountValue.GetValueOrDefault() : taxAmount - 
                                                                                         orderline.DiscountValue.GetValueOrDefault();
                }
            }
            // With a manual price, when the product's unit price equals the line's stored price,
            // the product price is passed through PriceToDefaultMU for the pricing unit.
            if (orderline.ManualUp.GetValueOrDefault())
            {
                if (price == orderline.ProductUnitPrice)
                {
                    if (orderline.Product.PriceOnSecondUnit.GetValueOrDefault())
                    {
                        price = conversionHelper.PriceToDefaultMU(orderline.Product.UnitPrice, orderline.Product.Unit2);
                    }
                    else
                    {
                        price = conversionHelper.PriceToDefaultMU(orderline.Product.UnitPrice, orderline.Product.Unit);
                    }
                }                
            }
            // Method is set to Normal only when the formula is recognised; otherwise the chain
            // moves on.
            Tuple<bool, decimal> output = CalculatePrice(price);
            if (output.Item1)
            {
                PriceDetail.Method = PricingMethod.Normal;
            }
            return output;
        }
        /// <summary>
        /// Runs only when the order and its department are loaded and MinimumTicketCharge is
        /// non-zero. The charge's value only decides whether this step runs. The amount comes from
        /// the strategies placed after this one, and the step reports success even when they all
        /// fail and give 0.
        /// </summary>
        private Tuple<bool, decimal> CalculateOrderMinimumPrice()
        {
            Tuple<bool, decimal> output = Tuple.Create(false, decimal.Zero);
            if (orderline.Order != null && orderline.Order.Department != null && Configuration.MinimumTicketCharge != decimal.Zero)
            {
                List<Func<Tuple<bool, decimal>>> functions = new List<Func<Tuple<bool, decimal>>>();

                //We add the other functions which are below the function "CalculateOrderMinimumPrice". 
                //Those will carry out the calculation in case the minimum price is the last function
                //         and is able to do so
                for (int i = PricingFunctions.IndexOf(CalculateOrderMinimumPrice) + 1; i < PricingFunctions.Count; i++)
                {
                    functions.Add(PricingFunctions[i]);
                }

                // The nested GetPrice replaces PriceDetail. The outer run then sets
                // DepartmentMinimumPrice and the amount on that new object, keeping the unit price
                // the inner strategy wrote.
                PriceDetails tempObj = GetPrice(functions);
                output = Tuple.Create(true, tempObj.OrderLinePrice);
            }
            if (output.Item1)
            {
                PriceDetail.Method = PricingMethod.DepartmentMinimumPrice;
            }
            return output;
        }
        /// <summary>
        /// Converts a unit price into a line amount by multiplying it by the quantity that the
        /// line's calculation formula selects. It returns false when the formula is null or not
        /// handled.
        /// </summary>
        private Tuple<bool, decimal> CalculatePrice(decimal unitPrice)
        {
            decimal output = 0;
            if (orderline.CalcFormula != null)
            {
                switch (orderline.CalcFormula.Value)
                {
                    case (int)PriceEvaluationCalculationFormula.Net:
                        {
                            // The unit used is the line's chosen unit, otherwise the product's
                            // second unit when it prices on it, otherwise the primary unit.
                            UnitCategory unitCategory;
                            if (orderline.ChosenUnitId != null)
                            {
                                unitCategory = (UnitCategory)orderline.ChosenUnit.Category;
                            }
                            else if (orderline.Product.PriceOnSecondUnit.GetValueOrDefault())
                            {
                                unitCategory = (UnitCategory)orderline.Product.Unit2.Category;
                            }
                            else
                            {
                                unitCategory = (UnitCategory)orderline.Product.Unit.Category;
                            }
                            if (unitCategory == UnitCategory.Mass)
                            {
                                // Only own-category products get a net weight; other mass products
                                // keep 0 and so price at 0. Example: S1 12000, S2 4000, adjustment
                                // 200 and rejected 5 give 8000 − 200 = 7800, less 400 rejected,
                                // which is 7400 × unit price.
                                if (orderline.Product.Category == (int)ProductCategory.Own)
                                {
                                    output = Math.Abs((orderline.S1Weight.GetValueOrDefault()) - (orderline.S2Weight.GetValueOrDefault())) - (orderline.AdjustmentWeight.GetValueOrDefault());
                                    if (Configuration.AllowNegativeNetWeights == false)
                                    {
                                        output = Math.Abs(output);
                                    }
                                    output -= Math.Round(Math.Abs(orderline.S1Weight.GetValueOrDefault() - orderline.S2Weight.GetValueOrDefault()) * orderline.RejectedPercent.GetValueOrDefault() / 100, 2);
                                }
                                return Tuple.Create(true, output * unitPrice);
                            }
                            else
                            {
                                // A non-mass unit uses the M3stk quantity.
                                return Tuple.Create(true, orderline.M3stk.GetValueOrDefault() * unitPrice);
                            }
                        }
                    // All volume formulas price M3stk times the unit price.
                    case (int)PriceEvaluationCalculationFormula.NetM3:
                    case (int)PriceEvaluationCalculationFormula.M3:
                    case (int)PriceEvaluationCalculationFormula.NetM3_M3_Discount:
                    case (int)PriceEvaluationCalculationFormula.M3_M3_Discount:
                        return Tuple.Create(true, orderline.M3stk.GetValueOrDefault() * unitPrice);

                    // Flat rates charge the unit price once, with no quantity.
                    case (int)PriceEvaluationCalculationFormula.FlatRate:
                    case (int)PriceEvaluationCalculationFormula.FlatRate_F_Discount:
                        return Tuple.Create(true, unitPrice);

                    // Adjusted volume multiplies M3stk by AdjustmentWeight as well.
                    case (int)PriceEvaluationCalculationFormula.M3Adjusted:
                    case (int)PriceEvaluationCalculationFormula.M3Adjusted_F:
                        return Tuple.Create(true, unitPrice * orderline.M3stk.GetValueOrDefault() * orderline.AdjustmentWeight.GetValueOrDefault());

                    // The unit price is read as a percentage of the summed BaseAmount of the
                    // order's non-deleted own-category lines. For example, lines of 1000 and 500
                    // at 8 give 120. This needs Order.OrderLines loaded.
                    case (int)PriceEvaluationCalculationFormula.PercentageSurcharge:
                    case (int)PriceEvaluationCalculationFormula.PercentageSurcharge_P_Discount:
                        decimal totalPrice = 0;
                        foreach (var line in orderline.Order.OrderLines)
                        {
                            if (line.ProductCategory == (int)ProductCategory.Own)
                            {
                                totalPrice += line.RecordDeleted.GetValueOrDefault() ? decimal.Zero : line.BaseAmount.GetValueOrDefault();
                            }
                        }
                        return Tuple.Create(true, totalPrice * (unitPrice / 100));
                }
            }
            // Returning false lets the calling strategy report failure so the chain continues.
            return Tuple.Create(false, decimal.Zero);
        }
        /// <summary>
        /// Builds the chain from the order's PriceStructure. Unknown numbers are skipped,
        /// duplicates add the strategy twice, and non-numeric entries make Int32.Parse throw.
        /// </summary>
        private void CreatePricingFunctions()
        {
            PricingFunctions = new List<Func<Tuple<bool, decimal>>>();
            if (string.IsNullOrEmpty(orderline.Order.PriceStructure))
            {
                // An empty structure defaults to every PricingMethod value in ascending numeric
                // order and is written back onto the order entity.
                orderline.Order.PriceStructure = string.Join(',', (int[])Enum.GetValues(typeof(PricingMethod)));
            }
            string[] methods = orderline.Order.PriceStructure.Split(",");
            foreach (string item in methods)
            {
                switch ((PricingMethod)Int32.Parse(item))
                {
                    case PricingMethod.ManualPrice:
                        PricingFunctions.Add(CalculateManualPrice);
                        break;
                    case PricingMethod.ProductLimitPrice:
                        PricingFunctions.Add(CalculateProductLimitPrice);
                        break;
                    case PricingMethod.ProductMinimumPrice:
                        PricingFunctions.Add(CalculateMinTotalPrice);
                        break;
                    case PricingMethod.DepartmentMinimumPrice:
                        PricingFunctions.Add(CalculateOrderMinimumPrice);
                        break;
                    case PricingMethod.Normal:
                        PricingFunctions.Add(CalculateStandardPrice);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// A product limit applies only to an own-category product with a mass primary unit and
        /// PriceOnSecondUnit explicitly false, in a waste business. The order must have a non-zero
        /// ProductLimitId, and that limit must name this product or product 0, meaning any product.
        /// ProductLimit must be loaded, and it is dereferenced only after the id checks.
        /// </summary>
        private bool IsValidProductLimit()
        {
            if (orderline.Order != null &&
                orderline.Order.ProductLimitId != null &&
                orderline.Order.ProductLimitId != 0 &&
                orderline.Product.Category == (int)ProductCategory.Own &&
                orderline.Product.Unit.Category == (int)UnitCategory.Mass &&
                orderline.Product.PriceOnSecondUnit == false &&
                Configuration.BusinessType == BusinessTypes.Waste &&
                (orderline.Order.ProductLimit.ProductId == 0 ||
                 orderline.Order.ProductLimit.ProductId == orderline.ProductId))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
