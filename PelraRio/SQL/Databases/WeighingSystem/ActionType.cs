namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// Kind of entry in Activities.Type, stored as an int (the v1 activities endpoint reads the
    /// same numbers). The weighing system writes the other numbers, which have no name here.
    /// </summary>
    public enum ActionType
    {
        Create = 1,
        Add = 2,
        Presence = 3,
        Edit = 5
    }
}
