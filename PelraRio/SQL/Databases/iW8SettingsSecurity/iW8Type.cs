namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    /// <summary>
    /// The kind of site a location is, stored as an int (ixdeRo_Locations.iW8Type).
    /// </summary>
    public enum iW8Type
    {
        Finisher = 0
    }
}
