/*
 * Copies ten columns of a database company into a plain response object. There is no conversion
 * back to a company. A null company leaves every property at its default: Id and RefNo are 0, the
 * dates are DateTime.MinValue, and the rest are null.
 */
using System;

namespace PelraRio.APIModels.Response
{
    public class CompanyView
    {
        public CompanyView()
        { }

        /// <summary>
        /// The three IW8 columns are copied unchanged, nulls included. Company columns not listed
        /// below do not appear in the view.
        /// </summary>
        public CompanyView(SQL.Databases.WeighingSystem.Companies company)
        {
            if(company == null) { return; }

            Id = company.Id;
            RecordCreated = company.RecordCreated;
            RecordEdited = company.RecordEdited;
            RefNo = company.RefNo;
            Name = company.Name;
            Location = company.Location;
            Description = company.Description;
            IW8CompanyId = company.IW8CompanyId;
            IW8LocationId = company.IW8LocationId;
            IW8SyncInterval = company.IW8SyncInterval;
        }

        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public int? IW8CompanyId { get; set; }
        public int? IW8LocationId { get; set; }
        public int? IW8SyncInterval { get; set; }
    }
}
