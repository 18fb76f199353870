namespace PelraRio.APIModels.Request
{
    /// <summary>
    /// A method of an external application's integration to run, with its arguments by name.
    /// </summary>
    public class IW8ExternalApplicationExecuteRequest
    {
        public string MethodName { get; set; }

        public List<ExternalApplicationArgument> MethodArguments { get; set; }
    }
}
