/*
 * Entity class for a payment row with client, user, department and company ids, a payment type
 * code, a double amount, check number, signature path and remarks; unlike the other entity classes
 * here, it has no RecordVersion or navigations.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public class BatchPayment
    {
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int? UserId { get; set; }
        public int? ClientId { get; set; }
        public int? PaymentType { get; set; }
        public double? PaymentAmount { get; set; }
        public int? CheckNumber { get; set; }
        public string SignaturePath { get; set; }
        public string Remarks { get; set; }
        public int? DepartmentId { get; set; }
        public int? CompanyId { get; set; }
        public int? RefNo { get; set; }
    }
}
