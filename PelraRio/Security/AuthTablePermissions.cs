namespace PelraRio.Security
{
    /// <summary>
    /// Combinations of operations on models within a database
    /// </summary>
    public enum AuthTablePermissions
    {
        None = 0,
        Delete = 1,
        Write = 2,
        Read = 4,
        Create = 8,
        /// <summary>
        /// Full is all four operations combined: Delete 1 + Write 2 + Read 4 + Create 8 = 15.
        /// </summary>
        Full = 15,  //full string of operations

        // Other spellings the controllers use for the same operations.
        DELETE = Delete, DeleteSql = Delete, Remove = Delete,
        Update = Write, UPDATE = Write, Edit = Write, Modify = Write, CanEdit = Write, AlterRecords = Write,
        READ = Read, Select = Read, SELECT = Read, View = Read, VIEW = Read, List = Read, ReadRecords = Read,
        CREATE = Create, Insert = Create, INSERT = Create, Add = Create, New = Create,
        All = Full
    }
}
