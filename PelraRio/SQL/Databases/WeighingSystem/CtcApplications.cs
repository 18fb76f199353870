/*
 * Records one card application: personal and address details, an identity number with its issuing
 * state, expiration and renewal dates, and file paths for a photo, a signature and a fingerprint.
 * It refers to a client only through the plain int ClientId, with no navigation, so reaching the
 * client takes a separate lookup by that id.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class CtcApplications
    {

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }

        public DateTime RecordCreated { get; set; }

        public DateTime RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        public string CardNumber { get; set; }

        public string FirstName { get; set; }

        public string MiddleName { get; set; }

        public string LastName { get; set; }

        public string Gender { get; set; }

        public DateTime? DateOfBirth { get; set; }

        public string IdNumber { get; set; }

        public string IdState { get; set; }

        public string Address { get; set; }

        public string Phone { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string ZipCode { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public DateTime? RenewalDate { get; set; }

        public string PhotoPath { get; set; }

        public string SignaturePath { get; set; }

        public string FingerprintPath { get; set; }

        /// <summary>
        /// ClientId and Idtype are non-nullable ints, so a new instance holds 0 in each until they
        /// are set.
        /// </summary>
        public int ClientId { get; set; }

        public int Idtype { get; set; }

        public DateTime? CardIssuedDate { get; set; }
    }
}
