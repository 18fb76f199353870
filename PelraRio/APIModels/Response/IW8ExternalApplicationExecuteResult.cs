/*
 * Pairs a success flag with string content in one returned result.
 */
namespace PelraRio.APIModels.Response
{
    public class IW8ExternalApplicationExecuteResult
    {
        public bool IsSuccess { get; set; }
        public string Content { get; set; }
    }

}
