/*
 * Extends the slim application view with the company id and sign-in name. The password, API token
 * and refresh token are added only when the caller asks for secrets.
 */
namespace PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels
{
    public class IW8ExternalApplicationView : IW8ExternalApplicationSlimView
    {
        public IW8ExternalApplicationView() { }

        /// <summary>
        /// The password and tokens are only shown when showSecrets is set.
        /// </summary>
        public IW8ExternalApplicationView(IW8ExternalApplication application, bool showSecrets)
            : base(application)
        {
            IW8CompanyID = application.IW8CompanyID;
            Username = application.Username;
            // Returning here leaves Password, APIToken and RefreshToken null, so a serialized view
            // holds no secret when showSecrets is false.
            if (!showSecrets) return;
            Password = application.Password;
            APIToken = application.APIToken;
            RefreshToken = application.RefreshToken;
        }

        public int IW8CompanyID { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string APIToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
