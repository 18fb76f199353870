/*
 * Enforces per-table permissions from an AuthResult on Entity Framework saves and on query
 * results. SaveChanges maps each tracked entry's state to the permission it needs, with a
 * RecordDeleted change to true counting as a delete, and throws before anything is written if an
 * entry lacks it. FilterAsync reads the table permissions for the element type and returns nothing
 * when Read is missing. Otherwise it turns each column filter's allowed and denied values into an
 * equality predicate and applies it in memory. ApplyAuthFilters, Filter and FilterEnumerable all
 * lead into FilterAsync, and CastValuesToType first converts filter values to the column's type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security.Authorization;
using PelraRio.Security.Models;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace PelraRio.Security.Extensions
{
    public static class AuthorizationExtensions
    {

        /// <summary>
        /// Every tracked entry is checked before the context's own SaveChanges runs, so one entry
        /// without permission aborts the whole save and no changes reach the database.
        /// iw8LocationId is handed to each permission lookup as given, including null.
        /// </summary>
        public static int SaveChanges(this DbContext context, PelraRio.Security.Authorization.AuthResult auth, int? iw8LocationId = null)
        {
            foreach (var entry in context.ChangeTracker.Entries())
            {
                var tableIdent = entry.Entity.GetType();
                var items = auth.GetTablePermissions(tableIdent.Name, iw8LocationId);

                // Full is only the fallback for states the switch does not list, such as Detached;
                // each listed state overwrites it.
                AuthTablePermissions perms = AuthTablePermissions.Full;
                switch (entry.State)
                {
                    case EntityState.Modified:
                        // Soft deletes are detected only on entities that have a RecordDeleted
                        // property: when the original and current values compare unequal and the
                        // current value is true, the edit is checked as Delete instead of Write.
                        if (entry.CurrentValues.Properties.Any(prop => prop.Name == "RecordDeleted"))
                        {
                            if (entry.OriginalValues["RecordDeleted"] != entry.CurrentValues["RecordDeleted"])
                            {
                                if ((bool?)entry.CurrentValues["RecordDeleted"] == true)
                                {
                                    perms = AuthTablePermissions.Delete;
                                    // This break leaves the whole switch, so the Write assignment
                                    // below is skipped for a soft delete.
                                    break;
                                }
                            }
                        }
                        // Reached for every other modification, including RecordDeleted going back
                        // to false, which is checked as a plain write.
                        perms = AuthTablePermissions.Write;
                        break;
                    case EntityState.Added:
                        perms = AuthTablePermissions.Create;
                        break;
                    case EntityState.Deleted:
                        perms = AuthTablePermissions.Delete;
                        break;
                    case EntityState.Unchanged:
                        // Unchanged entries need no permission, and the None value makes the check
                        // below skip them.
                        perms = AuthTablePermissions.None;
                        break;
                }

                if (perms != AuthTablePermissions.None && !auth.HasObjectPermission(entry.Entity, perms, iw8LocationId))
                {
                    // The message shows the enum name and the CLR type name, e.g. "Account does
                    // not have Create permissions to table Orders" for an added Orders entity.
                    throw new InsufficientPermissionsException($"Account does not have {perms} permissions to table {tableIdent.Name}");
                }
            }
            return context.SaveChanges();
        }

        /// <summary>
        /// Unwraps Nullable&lt;T&gt; first because Convert.ChangeType cannot target a nullable
        /// type. Values that fail to convert are dropped silently, so the result can be shorter
        /// than the input or empty; e.g. ["5", "x", 7] for int? gives [5, 7].
        /// </summary>
        private static object[] CastValuesToType(object[] objArray, Type toType)
        {
            List<Object> extracted = new List<Object>();
            Type underlyingType = Nullable.GetUnderlyingType(toType);
            if (underlyingType != null)
            {
                toType = underlyingType;
            }
            foreach (var obj in objArray)
            {
                try
                {
                    extracted.Add(Convert.ChangeType(obj, toType));
                }
                catch
                {
                    // do nothing
                }
            }
            return extracted.ToArray();
        }


        /// <summary>
        /// Blocks on the task returned by FilterAsync and returns its result.
        /// </summary>
        public static IQueryable<T> ApplyAuthFilters<T>(this IQueryable<T> query, PelraRio.Security.Authorization.AuthResult authResult, int? iw8LocationId)
        {
            return FilterAsync<T>(query, authResult, iw8LocationId).Result;
        }

        /// <summary>
        /// The body has no await, so it runs synchronously to the end and returns an already
        /// completed task.
        /// </summary>
        public async static Task<IQueryable<T>> FilterAsync<T>(this IQueryable<T> query, PelraRio.Security.Authorization.AuthResult authResult, int? iw8LocationId)
        {
            // Permissions are looked up by the simple type name of T (typeof(T).Name).
            var tablePermissions = authResult.GetTablePermissions(typeof(T).Name, iw8LocationId);
            // A table with no permission entry has no restriction, so the query is returned
            // untouched.
            if (tablePermissions == null) return query;
            // Permissions is an int bit mask tested against the AuthTablePermissions flags. None,
            // or a mask without the Read bit, yields an empty in-memory queryable instead of an
            // exception.
            if (tablePermissions.Permissions == (int)AuthTablePermissions.None)
            {
                return new List<T>().AsQueryable();
            }
            else if((tablePermissions.Permissions & (int)AuthTablePermissions.Read) == 0)
            {
                return new List<T>().AsQueryable();
            }
            else
            {
                // Filters apply one after another, each narrowing the query left by the previous
                // one, so column filters combine as AND.
                if (tablePermissions.Filters != null && tablePermissions.Filters.Count() > 0)
                {
                    PropertyInfo[] properties = typeof(T).GetProperties();
                    foreach (var filter in tablePermissions.Filters)
                    {
                        // Column names match case-insensitively because both sides are
                        // upper-cased.
                        var prop = properties.FirstOrDefault(opt => opt.Name.ToUpper() == filter.Column.ToUpper());
                        TypeConverter converter = TypeDescriptor.GetConverter(prop.PropertyType);

                        // The lambda entity => ... is built by hand, and this same parameter
                        // object must be passed to Expression.Lambda below, or compiling fails
                        // because the parameter would be unbound.
                        var expParameter = Expression.Parameter(typeof(T), "entity");
                        var expProperty = Expression.Property(expParameter, prop.Name);

                        Expression genExpression = null;
                        List<Expression> allowedMembers = new List<Expression>();
                        List<Expression> deniedMembers = new List<Expression>();
                        if (filter.AllowedValues != null && filter.AllowedValues.Length > 0)
                        {
                            // If none of the allowed values converts to the column type, no row
                            // can match, so the whole result is empty and later filters are not
                            // evaluated.
                            var allowedValues = CastValuesToType(filter.AllowedValues, prop.PropertyType);
                            if (allowedValues.Length == 0)
                            {
                                return new List<T>().AsQueryable();
                            }
                            // The converted values are written back onto the filter object, so it
                            // holds typed values after this call.
                            filter.AllowedValues = allowedValues;
                            for (int i = 0; i < filter.AllowedValues.Length; i++)
                            {
                                Expression valueExpression = null;
                                object val = filter.AllowedValues[i];
                                // Expression.Equal needs both operands to have the same type. A
                                // value whose runtime type differs from the property type, such as
                                // an int for an int? column, is therefore wrapped in
                                // Expression.Convert to the property type.
                                if (val.GetType() == prop.PropertyType)
                                {
                                    valueExpression = Expression.Constant(val);
                                }
                                else
                                {
                                    val = converter.ConvertFrom(val);
                                    valueExpression = Expression.Convert(Expression.Constant(val), prop.PropertyType);
                                }
                                
                                allowedMembers.Add(Expression.Equal(expProperty, valueExpression));
                            }
                        }
                        if (filter.DeniedValues != null && filter.DeniedValues.Length > 0)
                        {
                            // Unlike allowed values, an empty conversion result here just means no
                            // denial clauses are added.
                            filter.DeniedValues = CastValuesToType(filter.DeniedValues, prop.PropertyType);
                            for (int i = 0; i < filter.DeniedValues.Length; i++)
                            {
                                // Each value is converted to the property type even when it
                                // already has that type, so nullable columns compare correctly.
                                var valueExp = Expression.Convert(Expression.Constant(filter.DeniedValues[i]), prop.PropertyType);
                                deniedMembers.Add(Expression.NotEqual(expProperty, valueExp));
                            }
                        }

                        if (allowedMembers.Count > 0)
                        {
                            var exp = allowedMembers.First();
                            if (allowedMembers.Count > 1)
                            {
                                for (int i = 1; i < allowedMembers.Count; i++)
                                {
                                    // Allowed comparisons join with Expression.Or, a
                                    // non-short-circuit logical OR on bools; e.g. values 1 and 3
                                    // give (entity.Status == 1) | (entity.Status == 3).
                                    exp = Expression.Or(exp, allowedMembers[i]);
                                }
                            }
                            genExpression = exp;
                        }
                        if (deniedMembers.Count > 0)
                        {
                           var exp = deniedMembers.First();
                           if (deniedMembers.Count > 0)
                            {
                                for (int i = 1; i < deniedMembers.Count; i++)
                                {
                                    // Denied comparisons join with And, so a row passes only if it
                                    // differs from every denied value.
                                    exp = Expression.And(exp, deniedMembers[i]);
                                }
                            }

                            if (genExpression == null)
                            {
                                genExpression = exp;
                            }
                            else
                            {
                                // When both lists exist, a row must match one allowed value and
                                // also avoid every denied value.
                                genExpression = Expression.And(genExpression, exp);
                            }
                        }

                        if (genExpression != null)
                        {
                            var lambda = Expression.Lambda<Func<T, bool>>(genExpression, new[] { expParameter });
                            // The query is materialized with ToList here and filtered by the
                            // compiled delegate in memory. The predicate is not translated to SQL,
                            // and any operators later chained on the returned queryable also run
                            // in memory.
                            query = query.ToList().Where(lambda.Compile()).AsQueryable();
                        }
                    }
                }
            }
            return query;
        }

        /// <summary>
        /// Passes no location, so the permission lookup receives null for iw8LocationId.
        /// </summary>
        public static IQueryable<T> Filter<T>(this IQueryable<T> query, PelraRio.Security.Authorization.AuthResult authResult)
        {
            return ApplyAuthFilters<T>(query, authResult, null);
        }

        /// <summary>
        /// AsQueryable lets a plain sequence go through the same in-memory filtering; the returned
        /// object is still an IQueryable.
        /// </summary>
        public static IEnumerable<T> FilterEnumerable<T>(this IEnumerable<T> items, PelraRio.Security.Authorization.AuthResult authResult, int? iw8LocationId)
        {
            return ApplyAuthFilters<T>(items.AsQueryable(), authResult, iw8LocationId);
        }
    }
}
