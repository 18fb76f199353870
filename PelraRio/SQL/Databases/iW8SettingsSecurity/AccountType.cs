namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    /// <summary>
    /// The kind of account behind a session, stored as an int (ixdeRo_Sessions.SessionAccountType).
    /// Names on the same value are spellings of one kind: a user session is stored and queried as 1,
    /// so every user spelling must stay 1.
    /// </summary>
    public enum AccountType
    {
        ixdeRo = 1,
        IW8User = 1,
        User = 1,
        WebUser = 1,
        CUSTOMER = 1,
        IW8Admin = 1,
        PROVIDER = 1,

        Driver = 2,
        DRIVER = 2,
        W8Driver = 2,

        APIToken = 3,
        API = 3,
        ixdeRo_API = 3,
        MobileTokenUser = 3,

        Application = 4,

        Location_User = 5,
        ADMIN = 5,

        /// <summary>
        /// Customer portal accounts; must differ from the user value, since the login refuses
        /// these sessions.
        /// </summary>
        PortalAccount = 6,
        customer = 6,

        TelretiaEmployee = 7
    }
}
