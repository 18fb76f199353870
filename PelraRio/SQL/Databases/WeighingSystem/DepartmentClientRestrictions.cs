/*
 * Pairs one department with one client through two required int keys and their navigations; both
 * the Departments and Clients classes hold a collection of these rows.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class DepartmentClientRestrictions
    {

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }

        public DateTime RecordCreated { get; set; }

        public DateTime RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        public int DepartmentId { get; set; }

        public int ClientId { get; set; }

        public Clients Client { get; set; }

        public Departments Department { get; set; }
    }
}
