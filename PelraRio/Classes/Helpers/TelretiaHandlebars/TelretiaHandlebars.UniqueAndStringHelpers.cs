/*
 * Handlebars helpers for templates: block iterators that reduce a list of orders to distinct
 * suppliers, hauliers, vehicles, projects or products, plus inline helpers for fallback values,
 * regex-based string replacement, a whitespace test and unit conversion. Each iterator reads the
 * data source from the block options and checks that its first element is an order. It then
 * collects entities by Id in first-seen order and hands the list to IterateCollectionToTemplate,
 * which renders the block per entity. The Register methods bind helper names on an IHandlebars
 * instance so templates can call them by those names.
 */
using HandlebarsDotNet;
using PelraRio.Common;
using PelraRio.Common.Helpers;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Text.RegularExpressions;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
	/// <summary>
	/// A class containing Telretia Handlebars helpers to enhance templating results. 
	/// </summary>
	public partial class TelretiaHandlebars {
		/// <summary>
		/// Orders whose SupplierId is null or 0 are skipped. The loaded Supplier is preferred;
		/// otherwise the client is looked up by key in the context, and an order whose client isn't
		/// found adds nothing. Example: SupplierIds 5, 5, 0, 7 give two clients, 5 then 7.
		/// </summary>
		private static void IterateUniqueSuppliers(EncodedTextWriter output, BlockHelperOptions options) {
			object[] orders
				= GetDataSource(options);

			WeighingSystemContext w8Context = GetW8Context(options);
			if (CollectionHelper.IsNullOrEmpty(orders)) {
				throw new ScaleitHandlebarsException($"{{{{#Each.EntityInSource}}}} requires a datasource of '{nameof(Orders)}', but no datasource is supplied");
			}
			// Only the first element's type is checked. The foreach below casts every element to
			// Orders, so a later element of another type fails at the cast rather than here.
			if (!(orders[0] is Orders)) {
				throw new ScaleitHandlebarsException($"{{{{#Each.EntityInSource}}}}  requires a datasource of '{nameof(Orders)}', current datasource is of type {orders[0].GetType().Name}");
			}

			List<Clients> uniqueSuppliers = new();
			foreach (Orders order in orders) {
				if (order.SupplierId != null && order.SupplierId != 0) {
					// Duplicates are found by a linear scan of the list collected so far. An id
					// whose lookup found nothing was never added, so each later order with that id
					// runs Find again.
					if (!uniqueSuppliers.Any(supplier => supplier.Id == order.SupplierId)) {
						if (order.Supplier != null) {
							uniqueSuppliers.Add(order.Supplier);
						}
						else {
							var found = w8Context.Clients.Find(order.SupplierId);
							if (found != null) {
								uniqueSuppliers.Add(found);
							}
						}
					}
				}
			}
			IterateCollectionToTemplate(output, options, uniqueSuppliers);
		}

		/// <summary>
		/// Same steps as the supplier iterator, using HaulierId and Haulier. Hauliers are also
		/// Clients, but this list is built separately, so a client who is both supplier and haulier
		/// can appear in both lists.
		/// </summary>
		private static void IterateUniqueHaulers(EncodedTextWriter output, BlockHelperOptions options) {
			object[] orders
				= GetDataSource(options);

			WeighingSystemContext w8Context = GetW8Context(options);
			if (CollectionHelper.IsNullOrEmpty(orders)) {
				throw new ScaleitHandlebarsException($"{{{{#Each.EntityInSource}}}} requires a datasource of '{nameof(Orders)}', but no datasource is supplied");
			}
			if (!(orders[0] is Orders)) {
				throw new ScaleitHandlebarsException($"{{{{#Each.EntityInSource}}}}  requires a datasource of '{nameof(Orders)}', current datasource is of type {orders[0].GetType().Name}");
			}

			List<Clients> uniqueHaulers = new();
			foreach (Orders order in orders) {
				if (order.HaulierId != null && order.HaulierId != 0) {
					if (!uniqueHaulers.Any(hauler => hauler.Id == order.HaulierId)) {
						if (order.Haulier != null) {
							uniqueHaulers.Add(order.Haulier);
						}
						else {
							var found = w8Context.Clients.Find(order.HaulierId);
							if (found != null) {
								uniqueHaulers.Add(found);
							}
						}
					}
				}
			}
			IterateCollectionToTemplate(output, options, uniqueHaulers);
		}

		/// <summary>
		/// Same steps as the supplier iterator, resolving missing vehicles through the context's
		/// Vehicles set.
		/// </summary>
		private static void IterateUniqueVehicles(EncodedTextWriter output, BlockHelperOptions options) {
			object[] orders
				= GetDataSource(options);

			WeighingSystemContext w8Context = GetW8Context(options);
			if (CollectionHelper.IsNullOrEmpty(orders)) {
				throw new ScaleitHandlebarsException($"{{{{#Each.EntityInSource}}}} requires a datasource of '{nameof(Orders)}', but no datasource is supplied");
			}
			if (!(orders[0] is Orders)) {
				throw new ScaleitHandlebarsException($"{{{{#Each.EntityInSource}}}}  requires a datasource of '{nameof(Orders)}', current datasource is of type {orders[0].GetType().Name}");
			}

			List<Vehicles> uniqueVehicles = new();
			foreach (Orders order in orders) {
				if (order.VehicleId != null && order.VehicleId != 0) {
					if (!uniqueVehicles.Any(vehicle => vehicle.Id == order.VehicleId)) {
						if (order.Vehicle != null) {
							uniqueVehicles.Add(order.Vehicle);
						}
						else {
							var found = w8Context.Vehicles.Find(order.VehicleId);
							if (found != null) {
								uniqueVehicles.Add(found);
							}
						}
					}
				}
			}
			IterateCollectionToTemplate(output, options, uniqueVehicles);
		}

		/// <summary>
		/// Same steps as the supplier iterator, resolving missing projects through the context's
		/// Projects set.
		/// </summary>
		private static void IterateUniqueProjects(EncodedTextWriter output, BlockHelperOptions options) {
			object[] orders
				= GetDataSource(options);

			WeighingSystemContext w8Context = GetW8Context(options);
			if (CollectionHelper.IsNullOrEmpty(orders)) {
				throw new ScaleitHandlebarsException($"{{{{#Each.EntityInSource}}}} requires a datasource of '{nameof(Orders)}', but no datasource is supplied");
			}
			if (!(orders[0] is Orders)) {
				throw new ScaleitHandlebarsException($"{{{{#Each.EntityInSource}}}}  requires a datasource of '{nameof(Orders)}', current datasource is of type {orders[0].GetType().Name}");
			}

			List<Projects> uniqueProjects = new();
			foreach (Orders order in orders) {
				if (order.ProjectId != null && order.ProjectId != 0) {
					if (!uniqueProjects.Any(project => project.Id == order.ProjectId)) {
						if (order.Project != null) {
							uniqueProjects.Add(order.Project);
						}
						else {
							var found = w8Context.Projects.Find(order.ProjectId);
							if (found != null) {
								uniqueProjects.Add(found);
							}
						}
					}
				}
			}
			IterateCollectionToTemplate(output, options, uniqueProjects);
		}

		/// <summary>
		/// Unlike the other iterators, this one looks at every order line of every order. It
		/// applies no null or zero id filter and has no database fallback: each new ProductId
		/// contributes the line's Product as loaded.
		/// </summary>
		private static void IterateUniqueProducts(EncodedTextWriter output, BlockHelperOptions options) {
			object[] orders
				= GetDataSource(options);

			if (CollectionHelper.IsNullOrEmpty(orders)) {
				throw new ScaleitHandlebarsException($"{{{{#Each.EntityInSource}}}} requires a datasource of '{nameof(Orders)}', but no datasource is supplied");
			}
			if (!(orders[0] is Orders)) {
				throw new ScaleitHandlebarsException($"{{{{#Each.EntityInSource}}}}  requires a datasource of '{nameof(Orders)}', current datasource is of type {orders[0].GetType().Name}");
			}

			List<Products> uniqueProducts = new();
			foreach (Orders order in orders) {
				foreach (var orderLine in order.OrderLines) {
					if (!uniqueProducts.Any(product => product.Id == orderLine.ProductId)) {
						uniqueProducts.Add(orderLine.Product);
					}
				}
			}
			IterateCollectionToTemplate(output, options, uniqueProducts);
		}

		public static void RegisterMiscHelpers(IHandlebars handlebars) {
			handlebars.RegisterHelper("Misc.ValueOrDefault", MiscValueOrDefault);
		}

		/// <summary>
		/// Writes the first argument when ArgHasValue accepts it, otherwise the second. The
		/// optional third argument decides what ArgHasValue receives as its second parameter:
		/// "false" passes true, while "true" or no argument passes false.
		/// </summary>
		public static void MiscValueOrDefault(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args) {
			if (args.Length < 2) {
				throw new ScaleitHandlebarsException("{{#Misc.ValueOrDefault}} requires at least two arguments. Usage is {{#Mist.ValueOrDefault value:dynamic default:dynamic [zeroIsValue:bool]}}");
			}

			bool zeroIsValue = true;
			// Because of short-circuiting, TryParse runs only for a non-null third argument. It
			// accepts "true" or "false" in any letter case; any other text throws.
			if (args.Length > 2 && args[2] != null && !bool.TryParse(args[2].ToString(), out zeroIsValue)) {
				throw new ScaleitHandlebarsException($"{{{{#Misc.ValueOrDefault}}}} failed to parse '{args[2]?.ToString()}' as bool");
			}

			if (ArgHasValue(args[0], !zeroIsValue)) {
				output.Write(args[0]);
				return;
			}
			output.Write(args[1]);
		}

		public static void RegisterStringHelpers(IHandlebars handlebars) {
			// Operations on strings
			handlebars.RegisterHelper("String.ReplaceWhiteSpace", ReplaceWhiteSpace);
			handlebars.RegisterHelper("String.ReplaceNewLines", ReplaceNewLines);
			handlebars.RegisterHelper("String.ReplaceRegEx", ReplaceRegEx);
			handlebars.RegisterHelper("String.IsNullOrWhiteSpace", IsNullOrWhiteSpace);
		}

		/// <summary>
		/// The \s class already covers tab, carriage return and line feed, so the extra
		/// alternatives match nothing new. Each whitespace character is replaced on its own, so "a
		/// b" with "_" becomes "a__b". A null input writes nothing.
		/// </summary>
		public static void ReplaceWhiteSpace(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args) {
			if (args.Length < 1) {
				throw new ScaleitHandlebarsException("{{#String.ReplaceWhiteSpace}} requires at least one argument. Usage {{String.ReplaceWhiteSpace input:string [replaceWith: string]");
			}

			if (args[0] == null) {
				return;
			}

			string input = args[0].ToString();
			Regex replaceWhiteSpaces = new Regex(@"[\s]|[\t]|[\r]|[\n]");
			// The replacement is used only with exactly two arguments; with three or more,
			// whitespace is removed instead. In .NET replacement strings, "$" sequences are read
			// as substitutions.
			if (args.Length == 2) {
				output.Write(replaceWhiteSpaces.Replace(input, args[1].ToString()));
				return;
			}
			output.Write(replaceWhiteSpaces.Replace(input, ""));
		}

		/// <summary>
		/// Carriage returns and line feeds are matched one by one, so a Windows line break "\r\n"
		/// replaced with " " becomes two spaces.
		/// </summary>
		public static void ReplaceNewLines(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args) {
			if (args.Length < 1) {
				throw new ScaleitHandlebarsException("{{#String.ReplaceNewLines}} requires at least one argument. Usage {{String.ReplaceNewLines input:string [replaceWith: string]");
			}

			if (args[0] == null) {
				return;
			}

			string input = args[0].ToString();
			Regex replaceWhiteSpaces = new Regex(@"[\r]|[\n]");
			if (args.Length == 2) {
				output.Write(replaceWhiteSpaces.Replace(input, args[1].ToString()));
				return;
			}
			output.Write(replaceWhiteSpaces.Replace(input, ""));
		}

		/// <summary>
		/// The pattern is built from the second argument on every call. An invalid pattern throws
		/// from the Regex constructor, and that exception isn't wrapped here.
		/// </summary>
		public static void ReplaceRegEx(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args) {
			if (args.Length < 2) {
				throw new ScaleitHandlebarsException("{{#String.ReplaceRegEx}} requires at least two arguments. Usage {{String.ReplaceRegEx input:string pattern:string [replaceWith:string]");
			}

			if (args[0] == null) {
				return;
			}

			string input = args[0].ToString();
			string pattern = args[1].ToString();
			Regex replaceMatch = new Regex(pattern);
			// A replacement is applied only with exactly three arguments; any other count of two
			// or more removes the matches.
			if (args.Length == 3) {
				output.Write(replaceMatch.Replace(input, args[2].ToString()));
				return;
			}
			output.Write(replaceMatch.Replace(input, ""));
		}

		/// <summary>
		/// Block helper: the main block renders when the single argument is null, empty or only
		/// whitespace, and the else block renders otherwise.
		/// </summary>
		public static void IsNullOrWhiteSpace(EncodedTextWriter output, BlockHelperOptions options, Context context, Arguments arguments) {
			if (arguments.Length != 1) {
				throw new ScaleitHandlebarsException("{{#String.IsNullOrWhiteSpace}} requires exactly one argument. Usage {{#String.IsNullOrWhitespace input:string}}");
			}

			if (arguments[0] == null || string.IsNullOrWhiteSpace(arguments[0].ToString())) {
				options.Template(output, context);
				return;
			}

			options.Inverse(output, context);
		}

		public static void RegisterUnitConversionHelpers(IHandlebars handlebars) {
			handlebars.RegisterHelper("Convert.ToUnit", ConvertToUnit);
		}

		/// <summary>
		/// Argument parsing is wrapped so that any failure surfaces as a ScaleitHandlebarsException
		/// naming the helper. The conversion itself runs after the try block. A roundTo of -1 means
		/// no rounding.
		/// </summary>
		public static void ConvertToUnit(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments arguments) {

			if (arguments.Length < 2) {
				throw new ScaleitHandlebarsException("{{#Convert.WeightTo}} requires at least two arguments. Usage is {{#Convert.WeightTo value:decimal toUnit:int|string|Units [fromUnit:int|string|Units] [roundTo:int]}}");
			}

			if (arguments[0] == null) {
				throw new ScaleitHandlebarsException("{{#Convert.WeightTo}} required argument 'value:decimal' is null");
			}

			if (arguments[1] == null) {
				throw new ScaleitHandlebarsException("{{#Convert.WeightTo}} required argument 'toUnit:int|string|Units' is null");
			}

			decimal valueToConvert = default;
			Units fromUnit = null;
			Units toUnit = null;
			int roundTo = -1;
			WeighingSystemContext w8Context = GetW8Context(options);

			try {
				// Convert.ToDecimal accepts numeric types and numeric strings, parsed with the
				// current culture. A non-numeric value is caught below and wrapped.
				valueToConvert = Convert.ToDecimal(arguments[0]);
				toUnit = GetMUFromArgument(arguments[1], options);
				if (arguments.Length > 2 && arguments[2] != null) {
					fromUnit = GetMUFromArgument(arguments[2], options);
				}
				else {
					// With no third argument, the source unit is looked up in the cache by Id,
					// using the "AppDBUnit" app setting (with 8 passed as its default).
					fromUnit = GetCacheManager(options).Find<Units>("Id", Convert.ToInt32(GetAppSettingsManager(options).GetAppSetting("AppDBUnit", 8).Value));
				}
				// A negative rounding argument parses without error and leaves the result
				// unrounded, because rounding only happens when roundTo is 0 or more.
				if (arguments.Length > 3 && arguments[3] != null) {
					roundTo = int.Parse(arguments[3].ToString());
				}
			}
			catch (Exception ex) {
				// Exceptions that are already helper exceptions, such as those from
				// GetMUFromArgument, keep their type and get the helper name prefixed to
				// ErrorDetails. Any other exception becomes the inner exception of a new one.
				if (ex is ScaleitHandlebarsException) {
					ScaleitHandlebarsException tce = ex as ScaleitHandlebarsException;
					tce.ErrorDetails = "{{#Convert.WeightTo}} -> " + tce.ErrorDetails;
					throw tce;
				}
				throw new ScaleitHandlebarsException("{{#Convert.WeightTo}} -> Exception thrown while parsing arguments", ex);
			}

			// This call sits outside the try block, so its exceptions reach the caller unwrapped.
			decimal convertedValue = TelretiaConversions.ConvertValue(valueToConvert, fromUnit, toUnit);

			// Example: a converted 2.345 with roundTo 2 becomes 2.35, because midpoints round away
			// from zero instead of to the even digit (2.34).
			if (roundTo >= 0) {
				convertedValue = Math.Round(convertedValue, roundTo, MidpointRounding.AwayFromZero);
			}
			output.Write(convertedValue);
		}
	}
}
