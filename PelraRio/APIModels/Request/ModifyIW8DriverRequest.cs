/*
 * Carries a driver's details with linked vehicles and location ids. Name and Email are required,
 * while Password, RegNo and both lists may be null.
 */
using PelraRio.SQL.Attributes;

using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request
{
	public class ModifyIW8DriverRequest
	{
		public bool? RecordDeleted { get; set; }
		public string RefNo { get; set; }

		[Required]
		public string Name { get; set; }

		[Required]
		public string Email { get; set; }

		public string Password { get; set; }
		public string RegNo { get; set; }

		public List<IW8DriverVehicleRequest> Vehicles { get; set; }

		public List<int> IW8LocationsIds { get; set; }
	}
}
