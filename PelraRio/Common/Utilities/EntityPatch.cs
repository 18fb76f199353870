using Microsoft.AspNetCore.JsonPatch;
using PelraRio.SQL.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PelraRio.Common.Utilities
{
    /// <summary>
    /// A utility class for validating patch capabilities
    /// </summary>
    public class EntityPatch
    {
        public string LastError { get; private set; }

        /// <summary>
        /// Validates the patch document using the provided model
        /// </summary>
        /// <param name="modelType">The type of model to validate for patching</param>
        /// <param name="patchDoc">The patch document to validate</param>
        public bool ValidatePatchDoc(Type modelType, JsonPatchDocument patchDoc, int? locationId = null)
        {
            // Any exception, such as a null patch document, is reported through LastError and
            // returns false rather than propagating.
            try
            {
                List<PropertyInfo> modelProperties = new();
                modelProperties.AddRange(modelType.GetProperties());

                // validate operations
                foreach (var op in patchDoc.Operations)
                {
                    // prevent operations that copy or move contents
                    if ((op.op.ToUpper().Contains("COPY") || op.op.ToUpper().Contains("MOVE")))
                    {
                        LastError = "Rejected Operation -> COPY and MOVE operations have been temporarily disabled";
                        return false;
                    }

                    // prevent multi-level modifications until logic is supported elsewhere
                    if (op.path.Contains("/"))
                    {
                        // Only a single leading slash is accepted, as in "/Price". "Price/Cost"
                        // and "/Price/Cost" are both rejected.
                        if (op.path.StartsWith("/") == false || (op.path.StartsWith("/") && op.path.Count(c => c == '/') > 1))
                        {
                            LastError = "Multi-level operations not yet supported";
                            return false;
                        }
                    }

                    // validate the model property exists
                    var prop = modelProperties.FirstOrDefault(p => p.Name.ToUpper() == op.path.TrimStart('/').ToUpper());
                    if (prop == null)
                    {
                        LastError = $"Invalid property name {op.path}";
                        return false;
                    }

                    // validate property does not specifically prevent modification
                    DisablePatchAttribute attr = (DisablePatchAttribute)Attribute.GetCustomAttribute(prop, typeof(DisablePatchAttribute));
                    if (attr is not null)
                    {
                        if(locationId is not null)
                        {
                            // Skips the rejection only when the exception list is non-empty and
                            // contains this location. A null list makes Contains throw, which the
                            // catch turns into a failed validation.
                            if(!(attr.LocationExceptions?.Length == 0) && attr.LocationExceptions.Contains(locationId.Value))
                            {
                                continue;
                            }
                        }
                        // Marked properties are rejected when no location is given or the location
                        // is not an exception.
                        LastError = $"Invalid Operation -> Modifications to {prop.Name} is not allowed";
                        return false;
                    }
                }
                return true;
            }
            catch(Exception x)
            {
                LastError = "Exception Thrown -> " + x.Message;
                return false;
            }
        }

        /// <summary>
        /// Copies public properties from source to dest by exact, case-sensitive name. Targets must
        /// be writable, and their type's full name must not start with "PelraRio": the program's
        /// own entity, view and enum types, so loaded navigations are never overwritten.
        /// </summary>
        public static T CopyLikeFields<T>(T dest, object source, bool silent = false)
        {
            List<PropertyInfo> destProps = typeof(T).GetProperties().ToList();
            foreach (var sourceProp in source.GetType().GetProperties().ToList())
            {
                // Type mismatches are not checked here. SetValue throws for incompatible types,
                // and silent is not consulted.
                var destField = destProps.FirstOrDefault(opt => opt.Name == sourceProp.Name && opt.CanWrite && !opt.PropertyType.FullName.StartsWith("PelraRio"));
                if (destField is not null)
                {
                    bool isEnumerable = false;
                    // Generic types that implement IEnumerable of one of their own type arguments
                    // are skipped, so collections are never copied. Non-generic collections and
                    // arrays are still copied.
                    if (sourceProp.PropertyType.IsGenericType)
                    {
                        var args = sourceProp.PropertyType.GetGenericArguments();
                        foreach (var type in args)
                        {
                            if (typeof(IEnumerable<>).MakeGenericType(type).IsAssignableFrom(sourceProp.PropertyType))
                            {
                                isEnumerable = true;
                            }
                        }
                    }
                    if (!isEnumerable)
                    {
                        var value = sourceProp.GetValue(source);
                        if (value is not null && value is decimal)
                        {
                            // Decimals are rounded to 7 places before assignment, so 1.123456789
                            // becomes 1.1234568.
                            destField.SetValue(dest, decimal.Round((decimal)value, 7));
                        }
                        else if (value is not null)
                        {
                            destField.SetValue(dest, value);
                        }
                        // Reflection would store a non-nullable value type's default for a null,
                        // so such a target is skipped and dest keeps its value.
                        else if (!destField.PropertyType.IsValueType || Nullable.GetUnderlyingType(destField.PropertyType) != null)
                        {
                            try
                            {
                                destField.SetValue(dest, null);
                            }
                            catch { }
                        }
                    }


                }
            }
            return dest;
        }
    }
}
