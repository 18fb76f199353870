namespace PelraRio.Common.Enums.Exporting
{
    /// <summary>
    /// Where an accounting export takes a client's name from; stored as an int in the department's
    /// "GetClientNamesFrom" app setting, whose default 0 gives the client's Name.
    /// </summary>
    public enum GetClientNamesFrom
    {
        ClientAbbreviation,
        ClientID,
        AccountId,
        ClientProject,
        MYOB_CardFile,
        MYOB_CardFileUID
    }
}
