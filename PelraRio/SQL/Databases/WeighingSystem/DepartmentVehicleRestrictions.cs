/*
 * Pairs one department with one vehicle through two required int keys and their Department and
 * Vehicle navigations; Departments keeps a collection of these rows.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class DepartmentVehicleRestrictions
    {

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }

        public DateTime RecordCreated { get; set; }

        public DateTime RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        public int DepartmentId { get; set; }

        public int VehicleId { get; set; }

        public Departments Department { get; set; }

        public Vehicles Vehicle { get; set; }
    }
}
