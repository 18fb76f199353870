namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    /// <summary>
    /// Which outside system an IW8ExternalApplication connects to, stored as an int.
    /// </summary>
    public enum ExternalApplication
    {
        None = 0
    }
}
