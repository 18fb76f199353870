using Newtonsoft.Json;

namespace PelraRio.Common.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Serializes the object to JSON with Newtonsoft's default settings; null stays null.
        /// </summary>
        public static string ToJSON(this object self)
        {
            return self == null ? null : JsonConvert.SerializeObject(self);
        }
    }
}
