/*
 * A view of a driver's key in an external application. It copies every stored field of the key but
 * leaves out the ExternalApplication navigation, so none of the application's secrets travel with
 * it.
 */
using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels
{
    public class IW8ExternalKeyView
    {
        public IW8ExternalKeyView() { }

        /// <summary>
        /// The key must not be null; its fields are read without a check.
        /// </summary>
        public IW8ExternalKeyView(IW8DriverExternalKey key)
        {
            Id = key.Id;
            RecordCreated = key.RecordCreated;
            ExternalApplicationID = key.ExternalApplicationID;
            IW8DriverID = key.IW8DriverID;
            KeyName = key.KeyName;
            KeyValue = key.KeyValue;
            ExpireDateTime = key.ExpireDateTime;
        }

        public Guid Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public Guid ExternalApplicationID { get; set; }
        public int IW8DriverID { get; set; }
        public string KeyName { get; set; }
        public string KeyValue { get; set; }
        public DateTime? ExpireDateTime { get; set; }
    }
}
