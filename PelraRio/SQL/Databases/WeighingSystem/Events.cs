/*
 * Logs one event with a type number, a date, host, application, module, description, extra text
 * and user name, plus optional department and order ids. Unlike most rows here, RecordCreated and
 * RecordEdited are nullable, while EventDate is a non-nullable DateTime and always holds a value.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class Events
    {

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }

        public DateTime? RecordCreated { get; set; }

        public DateTime? RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        public int EventType { get; set; }

        public DateTime EventDate { get; set; }

        public string Host { get; set; }

        public string ApplicationName { get; set; }

        public string Module { get; set; }

        public string Description { get; set; }

        public string ExtraInfo { get; set; }

        public int? DepartmentId { get; set; }

        public int? OrderId { get; set; }

        public string UserName { get; set; }

    }
}
