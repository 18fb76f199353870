/*
 * Carries a company name, logo and API access flag; Name is required and must have at least five
 * characters.
 */
using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request
{
	public class ModifyIW8CompanyRequest
	{
		[Required]
		[MinLength(5, ErrorMessage = "{0} must contain at least {1} characters")]
		public string Name { get; set; }

		public string LogoImage { get; set; }

		public bool? APIAccess { get; set; }
	}
}
