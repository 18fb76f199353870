/*
 * Runs a named method on an external integration library through reflection and wraps the outcome
 * for an API response. ExecuteAsync resolves the library type, finds the method by
 * case-insensitive name, builds the argument array from the request, creates an instance and hands
 * it the application before the call. After the call, the instance's HasError flag decides whether
 * the content is its last error or the serialized return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.Extensions;
using PelraRio.Common.Interfaces;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Common.BOExtensions
{
    public static class IW8ExternalApplicationExtensions
    {
        public static async Task<IW8ExternalApplicationExecuteResult> ExecuteAsync(
            this IW8ExternalApplication self, IW8ExternalApplicationExecuteRequest executeRequest)
        {
            Type libraryType = GetLibraryType(self.ApplicationID);
            if (libraryType == null || !typeof(IExternalIntegration).IsAssignableFrom(libraryType))
                throw new Exception($"External Application has an application id that is not yet configured to " +
                                    $"complete execute requests");
            
            MethodInfo method = GetMethod(libraryType, executeRequest.MethodName);
            if (method == null)
                throw new InvalidInputException($"External application {libraryType.Name} does not have " +
                                                $"a method called {executeRequest.MethodName}");
            
            object[] methodArguments = GetMethodArgumentValues(method, executeRequest);

            // Needs a public parameterless constructor; authentication is applied to the new
            // instance before the method is invoked, so the call already has it.
            object libraryInstance = Activator.CreateInstance(libraryType);

            (libraryInstance as IExternalIntegration).SetAuthentication(self);
            
            dynamic result = null;
            
            // Methods carrying the attribute that IsMethodAsync checks are awaited; a void method
            // invoked directly yields null.
            if (IsMethodAsync(method))
            {
                result = await (Task<object>)method.InvokeAsync(libraryInstance, methodArguments);
            }
            else
            {
                result = method.Invoke(libraryInstance, methodArguments);
            }
            
            bool hasError = (libraryInstance as IExternalIntegration).HasError;
            string content = null;

            // The try covers both the error lookup and serialization; if either throws, the
            // content falls back to the result's ToString, or to empty text when there is no
            // result.
            try
            {
                if (hasError)
                {
                    content = (libraryInstance as IExternalIntegration).GetLastError();
                }
                else if (result != null)
                {
                    content = JsonConvert.SerializeObject(result);
                }
                else
                {
                    content = string.Empty;
                }
            }
            catch
            {
                if (result != null)
                {
                    content = result.ToString();
                }
                else
                {
                    content = string.Empty;
                }
            }
            
            return new IW8ExternalApplicationExecuteResult()
            {
                IsSuccess = !hasError, Content = content
            };
        }

        /// <summary>
        /// True only when the method carries AsyncStateMachineAttribute, which methods declared
        /// with the async keyword have.
        /// </summary>
        private static bool IsMethodAsync(MethodInfo method)
        {
            var attType = typeof(AsyncStateMachineAttribute);

            // Obtain the custom attribute for the method. 
            // The value returned will be null if the attribute isn't present.
            var attrib = (AsyncStateMachineAttribute) method.GetCustomAttribute(attType);

            return (attrib != null);
        }
        
        private static Type GetLibraryType(ExternalApplication exApplication)
        {
            return null;
        }
        
        /// <summary>
        /// Upper-cases both names, so a request for "getquote" matches GetQuote. Returns null when
        /// nothing matches; SingleOrDefault throws InvalidOperationException if two public methods
        /// share the name, as overloads do.
        /// </summary>
        private static MethodInfo GetMethod(Type libraryType, string method)
        {
            method = method.ToUpper();
            return libraryType.GetMethods()
                .Where(methodInfo => methodInfo.Name.ToUpper() == method)
                .SingleOrDefault();
        }

        /// <summary>
        /// Produces one value per parameter in declaration order, matching request arguments by
        /// case-insensitive name, and the first match wins. A missing or null value becomes null,
        /// which reflection passes as the default for a value-type parameter, e.g. 0 for an int.
        /// </summary>
        private static object[] GetMethodArgumentValues(MethodInfo method,
            IW8ExternalApplicationExecuteRequest executeRequest)
        {
            var argumentValues = new List<object>();
            foreach (var param in method.GetParameters().ToList())
            {
                ExternalApplicationArgument argument = executeRequest.MethodArguments.FirstOrDefault(
                    arg => arg.ParameterName.ToUpper() == param.Name.ToUpper());

                if (argument == null || argument.ParameterValue == null)
                {
                    argumentValues.Add(null);
                    continue;
                }

                argumentValues.Add(CastValueToType(argument, param.ParameterType));
            }

            return argumentValues.ToArray();
        }

        private static object CastValueToType(ExternalApplicationArgument exApplicationArgument,
            Type toType)
        {
            // Unwraps Nullable<T>, so "42" for an int? parameter converts to the int 42;
            // Convert.ChangeType cannot target Nullable<T> directly.
            var underlyingType = Nullable.GetUnderlyingType(toType);
            if (underlyingType != null)
            {
                toType = underlyingType;
            }

            // Arguments passed as JSON must first be deserialized from json into the target object
            if (exApplicationArgument.ValueIsJSON)
            {
                return JsonConvert.DeserializeObject(exApplicationArgument.ParameterValue, toType);
            }
            
            // Plain values need an IConvertible target such as int, decimal or DateTime, and
            // conversion uses the current culture.
            return Convert.ChangeType(exApplicationArgument.ParameterValue, toType);
        }
    }
}
