#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8APIErrorLog
    {
        public Guid ID { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTimeOffset RequestTime { get; set; }
        public string RequestMethod { get; set; }
        public string RequestURI { get; set; }
        public string RequestBody { get; set; }
        /// <summary>
        /// A user id or a driver id, so no key to either table.
        /// </summary>
        public int? RequestUserID { get; set; }
        public int? RequestLocationID { get; set; }
        public DateTimeOffset ResponseTime { get; set; }
        public int ResponseCode { get; set; }
        public string ResponseBody { get; set; }
    }
}
