using System.ComponentModel.DataAnnotations;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.APIModels.Request
{
    /// <summary>
    /// A company's external application, as created or replaced; the instance name is unique
    /// within the company.
    /// </summary>
    public class IW8ExternalApplicationRequest
    {
        public ExternalApplication ApplicationId { get; set; }

        [Required]
        public string InstanceName { get; set; }

        public string InstanceURI { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string APIToken { get; set; }

        public string RefreshToken { get; set; }
    }
}
