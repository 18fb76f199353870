namespace PelraRio.APIModels.Request
{
    /// <summary>
    /// One argument of an execute request: the value as text, or as JSON when ValueIsJSON is set.
    /// </summary>
    public class ExternalApplicationArgument
    {
        public string ParameterName { get; set; }

        public string ParameterValue { get; set; }

        public bool ValueIsJSON { get; set; }
    }
}
