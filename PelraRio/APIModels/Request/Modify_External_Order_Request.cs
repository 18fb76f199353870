/*
 * Describes an order sent in from an external source, holding supplier, client, haulier, vehicle
 * and weighing details as flat text, plus a list of extra service products with their own prices.
 * Processed is the only required value, and its type comes from the weighing system database
 * namespace. Every other field may be left out, and most text fields carry a maximum length whose
 * message names the property and the limit. Nullable id fields sit beside the matching text
 * fields, and nothing here requires the ids and the text to agree.
 */
using PelraRio.SQL.Databases.WeighingSystem;

using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request
{
	/// <summary>
	/// One extra product on an external order. ProductId is a plain int, so an omitted value
	/// arrives as 0, while Id, price and quantity stay null when not given.
	/// </summary>
	public class ExternalOrderServiceProduct
	{
		public int? Id { get; set; }

		public int ProductId { get; set; }

		public decimal? ProductUnitPrice { get; set; }

		/// <summary>
		/// Quantity and price have no range rule, so zero or negative values pass these attributes.
		/// </summary>
		public decimal? Quantity { get; set; }
	}

	public class ModifyExternalOrderRequest
	{
		public DateTime? RecordCreated { get; set; }

		/// <summary>
		/// RecordType, RecordNumber, RecordInfo and the order and line numbers are short codes
		/// capped at 10 characters. An 11-character OrderNo fails with "OrderNo cannot exceed 10
		/// characters".
		/// </summary>
		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string RecordType { get; set; }

		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string RecordNumber { get; set; }

		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string RecordInfo { get; set; }

		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string GroupOrderNo { get; set; }

		[MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string GroupOrderComments { get; set; }

		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string OrderNo { get; set; }

		[MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string OrderComments { get; set; }

		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string OrderLineNo { get; set; }

		[MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string LineComments { get; set; }

		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierName { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierAddress1 { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierAddress2 { get; set; }

		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierPostNo { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierPostOffice { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierPhone { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierFax { get; set; }

		/// <summary>
		/// SupplierProjectName allows only 10 characters, while ClientProjectName allows 50.
		/// </summary>
		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierProjectName { get; set; }

		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierProjectAddress1 { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierProjectAddress2 { get; set; }

		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierProjectPostNo { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierProjectPostOffice { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierProjectPhone { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupplierProjectFax { get; set; }

		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientName { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientAddress1 { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientAddress2 { get; set; }

		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientPostNo { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientPostOffice { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientPhone { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientFax { get; set; }

		[MaxLength(100, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientEmail { get; set; }

		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientProjectName { get; set; }

		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientProjectAddress1 { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientProjectAddress2 { get; set; }

		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientProjectPostNo { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientProjectPostOffice { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientProjectPhone { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientProjectFax { get; set; }

		[MaxLength(100, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientProjectEmail { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ClientProjectType { get; set; }

		/// <summary>
		/// The haulier fields follow the same 50, 30, 10 and 20 character limits as the supplier
		/// block.
		/// </summary>
		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string HaulierName { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string HaulierAddress1 { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string HaulierAddress2 { get; set; }

		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string HaulierPostNo { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string HaulierPostOffice { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string HaulierPhone { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string HaulierFax { get; set; }

		public DateTime? DeliveryDate { get; set; }

		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ProductName { get; set; }

		public decimal? OrderedQuantity { get; set; }

		[MaxLength(15, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string VehicleRegNo { get; set; }

		/// <summary>
		/// The driver is given by name only, with no driver id field on this model, unlike the
		/// vehicle.
		/// </summary>
		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string DriverName { get; set; }

		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string TrailerNo { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ChamberNo { get; set; }

		/// <summary>
		/// WeightIn and WeightOut are both optional and no rule links them, so a WeightOut below
		/// WeightIn, or either value alone, passes these attributes.
		/// </summary>
		public decimal? WeightIn { get; set; }

		public decimal? WeightOut { get; set; }

		/// <summary>
		/// TimeIn, TimeOut and DeliveryDate are not checked against each other.
		/// </summary>
		public DateTime? TimeIn { get; set; }

		public DateTime? TimeOut { get; set; }

		[MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string RecordStatus { get; set; }

		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Transport { get; set; }


		public int? CardNo { get; set; }

		/// <summary>
		/// Required cannot catch an omitted enum, because it is never null. A missing Processed
		/// takes the enum's zero value instead of raising an error.
		/// </summary>
		[Required]
		public ExternalOrderStatus Processed { get; set; }


		public int? VehicleId { get; set; }
		public int? ClientId { get; set; }
		public int? ProjectId { get; set; }

		public int? SupplierId { get; set; }
		public int? SupplierProjectId { get; set; }

		public int? HaulierId { get; set; }

		public int? ProductId { get; set; }
		/// <summary>
		/// AllowMultipleUse is nullable, so leaving it out stays distinct from sending false.
		/// </summary>
		public bool? AllowMultipleUse { get; set; }

		/// <summary>
		/// The return vehicle is given by id or by a registration number capped at 15 characters,
		/// the same limit as VehicleRegNo.
		/// </summary>
		public int? ReturnVehicleId { get; set; }

		[MaxLength(15, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ReturnVehicleRegNo { get; set; }

		public DateTime? ReturnDate { get; set; }
		/// <summary>
		/// ExternalData is free text with no length attribute.
		/// </summary>
		public string ExternalData { get; set; }
		public int? CompanyID { get; set; }
		/// <summary>
		/// This price belongs with the order-level ProductId and ProductName and is separate from
		/// the per-line prices in ServiceProducts.
		/// </summary>
		public decimal? ProductUnitPrice { get; set; }

		/// <summary>
		/// ServiceProducts may be null or empty, and no attribute here limits its count or rejects
		/// repeated ProductId entries.
		/// </summary>
		public List<ExternalOrderServiceProduct> ServiceProducts { get; set; }
	}
}
