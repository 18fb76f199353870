namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    /// <summary>
    /// Stored as an int (ixdeRo_News.NewsType).
    /// </summary>
    public enum NewsTypes
    {
        None = 0
    }
}
