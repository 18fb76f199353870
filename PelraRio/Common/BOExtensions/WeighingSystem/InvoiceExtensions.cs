/*
 * Extension methods on Invoices that set an invoice's Status from its payment details, split a new
 * payment across its orders, look up related departments and payments, and store the payment types
 * used as a bit-packed decimal string. UpdatePaymentStatus reads the packed types through
 * GetPaymentTypes to choose the authorized variants of each status. AddPaymentType decodes the
 * packed types with GetPaymentTypes, appends one, and re-encodes them with SetPaymentType.
 */
using System.Collections;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.Extensions;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Extensions;

namespace PelraRio.Common.BOExtensions.WeighingSystem;

public static class InvoiceExtensions
{
    /// <summary>
    /// Loads every payment detail of this invoice not marked deleted, then hands them to the
    /// synchronous overload; nothing is saved here.
    /// </summary>
    public static async Task UpdatePaymentStatusAsync(this Invoices self,
        WeighingSystemContext w8Ctx)
    {
        // sum all payments
        var paymentDetails = await w8Ctx.PaymentDetails
            .Where(pd => pd.RecordDeleted != true && pd.InvoiceID == self.Id)
            .ToListAsync();

        self.UpdatePaymentStatus(paymentDetails);
    }

    /// <summary>
    /// Picks one of five statuses by comparing the rounded sum of the given details with
    /// InvoiceAmount, using the authorized variant when the packed types include Authorized.
    /// </summary>
    public static void UpdatePaymentStatus(this Invoices self, List<PaymentDetails> paymentDetails)
    {
        var paymentSum = 0m;
        // If summing throws, paymentSum stays zero and the steps below still run and overwrite
        // Status.
        try
        {
            paymentSum = paymentDetails.Sum(payemntDetail => payemntDetail.Amount);
        }
        catch
        {
            self.Status = InvoiceStatuses.NotPaid.ToString();
        }

        // collect all payment types that were used
        var usedPaymentTypes = self.GetPaymentTypes();

        // fully paid
        if (Math.Round(paymentSum, 2, MidpointRounding.AwayFromZero) >= self.InvoiceAmount)
        {
            // Local time, set only on the fully paid branch; the other branches leave
            // CompletedDate as it was.
            self.CompletedDate = DateTime.Now;
            if (usedPaymentTypes.Contains(PaymentTypes.Authorized))
                self.Status = InvoiceStatuses.PaidAuthorized.ToString();
            else
                self.Status = InvoiceStatuses.PaidFull.ToString();
        }
        else
        {
            // partially paid
            if (paymentSum > 0)
            {
                if (usedPaymentTypes.Contains(PaymentTypes.Authorized))
                    self.Status = InvoiceStatuses.PaidPartialAuthorized.ToString();
                else
                    self.Status = InvoiceStatuses.PaidPartial.ToString();
            }
            else
            {
                // not paid at all
                self.Status = InvoiceStatuses.NotPaid.ToString();
            }
        }
    }

    /// <summary>
    /// Builds new, unsaved payment details that spread paymentAmount over the orders in list order,
    /// each taking at most what is still owed on that order.
    /// </summary>
    public static async Task<List<PaymentDetails>> GeneratePaymentDetailsAsync(this Invoices self,
        decimal paymentAmount, List<Orders> orders, PriceCalculationSettings priceSettings,
        DateTime? transactionDateTime, WeighingSystemContext w8Ctx)
    {
        var orderIds = orders
            .Select(order => order.Id)
            .ToList();

        // Earlier non-deleted details for these orders, read untracked, tell how much of each
        // order is already paid.
        var paymentDetails = await w8Ctx.PaymentDetails
            .Include(paymentDetail => paymentDetail.Payment)
            .AsNoTracking()
            .Where(paymentDetail => paymentDetail.RecordDeleted == false
                                    && paymentDetail.OrderID.HasValue
                                    && orderIds.Contains(paymentDetail.OrderID.Value))
            .ToListAsync();

        transactionDateTime ??= DateTime.UtcNow;

        var restPaymentAmount = paymentAmount;
        var result = new List<PaymentDetails>();
        foreach (var order in orders)
        {
            if (restPaymentAmount <= 0) break;

            var paidOrderSum = paymentDetails
                .Where(paymentDetail => paymentDetail.OrderID == order.Id)
                .Sum(paymentDetail => paymentDetail.Amount);
            // Example: with paymentAmount 150 and two orders owing 100 and 80 after earlier
            // payments, the loop yields details of 100 and 50, then stops because nothing is left.
            var orderAmount = order.TotalPrice(priceSettings, false) - paidOrderSum;

            // Fully paid orders are skipped so no zero-amount detail is created.
            if (orderAmount == 0) continue;

            var paymentDetail = new PaymentDetails()
            {
                RecordCreated = transactionDateTime.Value,
                RecordEdited = transactionDateTime.Value,
                Type = PaymentDetailsType.Payment,
                InvoiceID = self.Id,
                ClientID = self.ClientId.GetValueOrDefault(),
                OrderID = order.Id,
                Amount = restPaymentAmount < orderAmount ? restPaymentAmount : orderAmount,
                State = "Complete"
            };

            restPaymentAmount -= paymentDetail.Amount;
            result.Add(paymentDetail);
        }

        return result;
    }
    
    public static int GetDepartmentId(this Invoices self, WeighingSystemContext w8Ctx)
    {
        // Takes the department of the first order found with this invoice number; single quotes
        // are doubled so the number stays inside the SQL string literal.
        return  w8Ctx.Database.ExecuteScalar<int>(
            $"SELECT TOP(1) DepartmentID FROM Orders WHERE InvoiceNumber = '{self.InvoiceNumber?.Replace("'", "''")}'",
            null);
    }

    public static List<Payments> GetPayments(this Invoices self, WeighingSystemContext w8Ctx) =>
        self.GetPaymentsQuery(w8Ctx).ToList();

    public static IQueryable<Payments> GetPaymentsQuery(this Invoices self, WeighingSystemContext w8Ctx,
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? sqlTransaction = null)
    {
        // The ids are read at once, on the caller's transaction when one is given, while the
        // returned query is deferred and filters Payments by them.
        var paymentIds =  w8Ctx.Database.ExecuteScalarCollection<int>(
            $"SELECT PaymentID FROM PaymentDetails WHERE InvoiceId = {self.Id}",
            sqlTransaction?.GetDbTransaction()); // GetAll PaymentIds connected to this invoice

        return w8Ctx.Payments
            .Include(payment => payment.PaymentDetails)
            .Include(payment => payment.Client)
            .Where(payment => paymentIds.Contains(payment.Id));
    }

    public static PaymentTypes[] GetPaymentTypes(this Invoices self)
    {
        // Returns a one-element array holding the enum's zero value, not an empty array.
        if (string.IsNullOrEmpty(self.PaymentType)) return new PaymentTypes[1];

        var bitArrayString = string.Empty;

        // Numeric text is packed bits written as a decimal number; the other branch accepts a
        // single type name and maps it to a string with one set bit, or none.
        if (self.PaymentType.All(c => char.IsNumber(c)))
        {
            bitArrayString = self.PaymentType.ToInt(0).ToBinaryString();
        }
        else
        {
            switch (self.PaymentType)
            {
                case "Cash":
                    bitArrayString = "000000001";
                    break;
                case "Card":
                    bitArrayString = "000000010";
                    break;
                case "Check":
                    bitArrayString = "000000100";
                    break;
                case "Authorized":
                    bitArrayString = "000100000";
                    break;
                case "Other":
                    bitArrayString = "010000000";
                    break;

                default:
                    bitArrayString = "000000000";
                    break;
            }
        }

        // The cast expects PaymentTypes to be backed by int.
        var paymentTypes = (int[])Enum.GetValues(typeof(PaymentTypes));
        var usedPaymentTypes = new List<PaymentTypes>();
        for (var index = 0; index < paymentTypes.Length; index++)
            try
            {
                // A packed string's last character matches enum value 1 (None has no bit) and each
                // higher value reads one character further left. An index outside a shorter string
                // throws and is swallowed, so that type counts as unused.
                if (bitArrayString.ElementAt(bitArrayString.Length - paymentTypes[index]) == '1')
                    usedPaymentTypes.Add((PaymentTypes)paymentTypes[index]);
            }
            catch
            {
            } // quick fix for the fact that BitArray does not contain info if the bits at the end are zero.

        return usedPaymentTypes.ToArray();
    }

    /// <summary>
    /// Appends the type even if it is already present; setting the same bit twice leaves the packed
    /// value unchanged.
    /// </summary>
    public static PaymentTypes[] AddPaymentType(this Invoices self, PaymentTypes paymentType)
    {
        var existingPaymentTypes = self.GetPaymentTypes();

        Array.Resize(ref existingPaymentTypes, existingPaymentTypes.Length + 1);
        existingPaymentTypes[existingPaymentTypes.Length - 1] = paymentType;

        self.SetPaymentType(existingPaymentTypes.ToArray());

        return existingPaymentTypes;
    }

    /// <summary>
    /// Encodes the types as the inverse of GetPaymentTypes: enum value v sets index Length - v, so
    /// value 1 lands on the last bit.
    /// </summary>
    public static void SetPaymentType(this Invoices self, PaymentTypes[] paymentTypes)
    {
        // One bit per enum member except one, so the highest value reaches index 0.
        var lastPaymentType = Enum.GetValues(typeof(PaymentTypes)).Length - 1;
        var resultPaymentTypes = new BitArray((int)lastPaymentType);
        resultPaymentTypes.SetAll(false);

        foreach (var paymentType in paymentTypes.Where(paymentType => paymentType != PaymentTypes.None))
            resultPaymentTypes.Set(resultPaymentTypes.Length - (int)paymentType, true);

        // The bits are parsed as base 2 and saved as decimal text, which GetPaymentTypes later
        // reads through its numeric branch.
        self.PaymentType = Convert.ToInt32(resultPaymentTypes.ToBinaryString(), 2).ToString();
    }
}
