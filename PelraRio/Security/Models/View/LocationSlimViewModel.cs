/*
 * Minimal location view holding id, name, media path and type, with an optional department list.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System.Collections.Generic;

namespace PelraRio.Security.Models.View
{
    public class LocationSlimViewModel
    {
        public LocationSlimViewModel() { }
        public LocationSlimViewModel(IW8Locations location)
        {
            // A null location leaves every property at its default.
            if (location == null) return;
            Id = location.Id;
            Name = location.Name;
            MediaPath = location.Cdnurl;
            iW8Type = location.iW8Type;
            // This constructor always leaves Departments null, so any department list has to be
            // set afterwards.
            Departments = null;
        }
        public int Id { get; set; }
        public string Name { get; set; }
        public string? MediaPath { get; set; }
        public iW8Type iW8Type { get; set; }
        public List<DepartmentsSlimViewModel>? Departments { get; set; }
    }
}
