using System;

namespace PelraRio.APIModels.Request
{
	/// <summary>
	/// Request body for a driver's key (id and name) in an external application.
	/// </summary>
	public class IW8ExternalKeyRequest
	{
		public Guid ExternalApplicationID { get; set; }

		public string KeyName { get; set; }

		public string KeyValue { get; set; }

		public DateTime? Expires_UTC { get; set; }
	}
}
