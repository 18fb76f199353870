namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    /// <summary>
    /// The kind of client a session was opened for, stored as an int (ixdeRo_Sessions.SessionType).
    /// </summary>
    public enum SessionType
    {
        Web = 1,
        MobileApp = 2,
        RESTClient = 3,
        API = 4,
        System = 5
    }
}
