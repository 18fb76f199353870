/*
 * Manages which locations an IW8APIToken may access by editing its Locations collection, where
 * each entry pairs a location id with account permissions stored as JSON. Adding inserts or
 * overwrites, removing deletes, and updating only overwrites an entry that already exists. Each
 * method needs Locations loaded beforehand and throws InvalidOperationException when it is null.
 * None of them write to a database themselves.
 */
using PelraRio.Common.Extensions;
using PelraRio.Security.Models;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRio.Security.Extensions
{
    public static class IW8APITokenExtensions
    {
        /// <summary>
        /// Add a new location that the token may access. If already initialized, it will override the previous permissions
        /// Returns true if added, return false if updated a pre-existing access permission
        /// </summary>
        public static bool AddLocationAccess(this IW8APIToken self, AddLocationRequest request)
        {
            // A null collection is treated as not loaded, not as empty, so the call fails instead
            // of creating a new list.
            if (self.Locations == null)
            {
                throw new InvalidOperationException("Location child objects must be loaded before adding new locations");
            }

            bool added = false;
            // Matching uses the location id only, and the first match is the entry that gets
            // updated.
            var existingLocation = self.Locations.FirstOrDefault(tokenLoc => tokenLoc.IW8LocationID == request.IW8LocationID);
            if (existingLocation == null)
            {
                added = true;
                // Permissions are serialized with ToJSON before they are stored, so the entry
                // holds text, not the request object.
                existingLocation = new IW8APITokenLocations(request.IW8LocationID, request.AccountPermissions.ToJSON());
                self.Locations.Add(existingLocation);
            }
            else
            {
                // The new JSON replaces the previous permissions whole, with no merging, and the
                // method then returns false.
                existingLocation.AccountPermissions = request.AccountPermissions.ToJSON();
            }
            return added;
        }

        /// <summary>
        /// Return true if removed, return false if not found
        /// </summary>
        public static bool RemoveLocationAccess(this IW8APIToken self, int locationId)
        {
            if (self.Locations == null)
            {
                throw new InvalidOperationException("Location child objects must be loaded before adding new locations");
            }

            bool removed = false;
            var existingLocation = self.Locations.FirstOrDefault(tokenLoc => tokenLoc.IW8LocationID == locationId);
            if (existingLocation != null)
            {
                removed = true;
                // Only the first entry with this id is removed.
                self.Locations.Remove(existingLocation);
            }
            return removed;
        }

        public static void UpdateLocationPermissions(this IW8APIToken self, UpdateLocationPermissionsRequest request)
        {
            if (self.Locations == null)
            {
                throw new InvalidOperationException("Location child objects must be loaded before adding new locations");
            }

            var existingLocation = self.Locations.FirstOrDefault(tokenLoc => tokenLoc.IW8LocationID == request.IW8LocationID);
            if (existingLocation == null)
            {
                // Unlike AddLocationAccess, a location that is not present is an error here, not
                // an insert.
                throw new InvalidOperationException("Token does not currently have access to the provided location id");
            }
            else
            {
                existingLocation.AccountPermissions = request.AccountPermissions.ToJSON();
            }
        }
    }
}
