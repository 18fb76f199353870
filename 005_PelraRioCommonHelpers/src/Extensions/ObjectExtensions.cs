using Newtonsoft.Json;

namespace PelraRio.Common.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Serializes the object to JSON with Newtonsoft's default settings.
        /// </summary>
        public static string ToJSON(this object self)
        {
            return JsonConvert.SerializeObject(self);
        }
    }
}
