/*
 * A view of an external application account without its company, sign-in name or secrets, made by
 * copying five fields from the entity.
 */
using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels
{
    public class IW8ExternalApplicationSlimView
    {
        public IW8ExternalApplicationSlimView() { }

        /// <summary>
        /// The application must not be null: its fields are read without a check, unlike in
        /// IW8CompanySlimView.
        /// </summary>
        public IW8ExternalApplicationSlimView(IW8ExternalApplication application)
        {
            Id = application.Id;
            RecordCreated = application.RecordCreated;
            ApplicationID = application.ApplicationID;
            InstanceName = application.InstanceName;
            InstanceURI = application.InstanceURI;
        }

        public Guid Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public ExternalApplication ApplicationID { get; set; }
        public string InstanceName { get; set; }
        public string InstanceURI { get; set; }
    }
}
