namespace PelraRio.APIModels.Request
{
	/// <summary>
	/// A yard vehicle (W8_VehicleID in the yard database of IXDERO_LocationID) to link to a driver.
	/// </summary>
	public class IW8DriverVehicleRequest
	{
		private int? companyId;

		public int W8_VehicleID { get; set; }

		public int IXDERO_LocationID { get; set; }

		/// <summary>
		/// The company of IXDERO_LocationID, set once the location is looked up; not part of the body.
		/// </summary>
		public int? GetCompanyId() => companyId;

		public void SetCompanyID(int? id) => companyId = id;
	}
}
