/*
 * Copies a user entity into an output shape that leaves out the password, the API password, the
 * role JSON and the company id, so those columns never reach a response through this view.
 */
using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels
{
    /// <summary>
    /// An IXDERO user as the API shows it: no password and no role JSON.
    /// </summary>
    public class IW8UserView
    {
        public IW8UserView() { }

        /// <summary>
        /// The user must not be null. Navigation lists such as Locations and Companies are not
        /// copied, so the view is the same whether or not they were loaded.
        /// </summary>
        public IW8UserView(IW8Users user)
        {
            Id = user.Id;
            RecordCreated = user.RecordCreated;
            RecordEdited = user.RecordEdited;
            RecordDeleted = user.RecordDeleted;
            RefNo = user.RefNo;
            Email = user.Email;
            FirstName = user.FirstName;
            LastName = user.LastName;
            PhoneNumber = user.PhoneNumber;
            Guid = user.Guid;
            LastSessionCreated_UTC = user.LastSessionCreated_UTC;
            MobileDeliveryEnabled = user.MobileDeliveryEnabled;
        }

        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public int? RefNo { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PhoneNumber { get; set; }
        public string Guid { get; set; }
        public DateTime? LastSessionCreated_UTC { get; set; }
        public bool MobileDeliveryEnabled { get; set; }
    }
}
