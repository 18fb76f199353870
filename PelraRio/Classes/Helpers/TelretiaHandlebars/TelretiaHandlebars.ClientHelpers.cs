/*
 * Template helpers that render client data: a display name taken from an order, address lines,
 * payment terms, and block helpers over the client's contacts. The name helper picks its source
 * field from the accounting export settings that are reached through the helper options. The
 * address helpers share three builders that lay out up to three lines. The street line is
 * Address1. Address2 becomes the second line when present; otherwise the post office, state and
 * postcode move up to line two. The contact helpers use the client's loaded ClientContacts
 * collection when it has entries. If it is null or empty, they query the weighing-system context
 * for non-deleted contacts with the client's Id.
 */
using HandlebarsDotNet;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Enums.Exporting;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {
        public static void RegisterBOClientHelpers(IHandlebars handlebars)
        {
            handlebars.RegisterHelper("BO.ClientName", ClientName);
            handlebars.RegisterHelper("BO.ClientAddress", ClientAddress);
            handlebars.RegisterHelper("BO.ClientTermsOfPayment", ClientTermsOfPayment);
            handlebars.RegisterHelper("BO.ClientHasContacts", ClientHasContacts);
            handlebars.RegisterHelper("BO.ClientEachContact", ClientEachContact);
        }

        /// <summary>
        /// Writes a client identifier for an order. The accounting export setting decides which
        /// client field is written, and some choices throw when that field is empty.
        /// </summary>
        public static void ClientName(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length != 1)
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientName}}}} must have exactly one arguments. Example Usage {{{{#BO.ClientName order}}}}");
            if (args[0] is null)
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientName}}}} required argument of 'Order' is null");
            if (args[0] is not Orders)
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientName}}}} expected first argument to be of type 'Orders' but received '{args[0].GetType().Name}'");

            var order = args[0] as Orders;
            AccountingExportSettings settings = GetAccountingExportSettings(options);

            // The settings object comes from the helper options, so the same template can print
            // different client fields under different export settings.
            switch (settings.GetClientNamesFrom)
            {
                case GetClientNamesFrom.MYOB_CardFile:
                    //MYOB-Card-File-Name
                    if (string.IsNullOrEmpty(order!.Client?.Fax2))
                        throw new ScaleitHandlebarsException($"{{{{#BO.ClientName}}}} -> Client {order!.ClientRefNo} - {order.ClientName} has an empty Fax2 field, which is required");
                    output.Write(order.Client.Fax2);
                    break;
                case GetClientNamesFrom.MYOB_CardFileUID:
                    //MYOB-Card-File-UUID
                    if (string.IsNullOrEmpty(order!.Client?.Address1))
                        throw new ScaleitHandlebarsException($"{{{{#BO.ClientName}}}} -> Client {order!.ClientRefNo} - {order.ClientName} has an empty Address1 field, which is required");
                    output.Write(order.Client.Address1);

                    break;
                case GetClientNamesFrom.ClientProject:
                    if (order!.Project == null)
                        output.Write(order!.Client?.Name);
                    else
                        output.Write((order!.Client?.Name.Trim()) + ":" + order!.Project.Name.Trim());
                    break;
                case GetClientNamesFrom.ClientID:
                    output.Write(order!.Client?.RefNo);
                    break;
                case GetClientNamesFrom.AccountId:
                    if (string.IsNullOrEmpty(order!.Client?.AccountId))
                        throw new ScaleitHandlebarsException($"{{{{#BO.ClientName}}}} -> Client {order!.ClientRefNo} - {order.ClientName} has an empty AccountId field, which is required");
                    output.Write(order.Client?.AccountId);
                    break;
                case GetClientNamesFrom.ClientAbbreviation:
                // ClientAbbreviation and any unrecognised setting both fall back to the client's
                // Name.
                default:
                    output.Write(order!.Client?.Name);
                    break;
            }
        }

        public static void ClientAddress(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length < 1)
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientAddress}}}} expects at least one argument. Usage {{{{#BO.ClientAddress account:{nameof(Clients)} [addressIndex:int]}}}}");
            if (args[0] is null)
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientAddress}}}} received null as client");
            if (args[0] is not Clients)
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientAddress}}}} expects first argument to be of type {nameof(Clients)}, but type {args[0].GetType().Name} was received");

            var client = args[0] as Clients;
            int addressLine = 1;

            // The index goes through ToString and int.TryParse, so both numeric literals and
            // numeric strings work. Non-numeric text throws.
            if (args.Length > 1 && !int.TryParse(args[1]!.ToString(), out addressLine))
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientAddress}}}} failed to parse addressIndex as int. Argument value is " + args[1]);

            switch (addressLine)
            {
                case 1:
                    output.Write(GetClientAddress1(client));
                    break;
                case 2:
                    output.Write(GetClientAddress2(client));
                    break;
                case 3:
                    output.Write(GetClientAddress3(client));
                    break;
                // Out-of-range indexes such as 0 or 4 render the first line instead of failing.
                default:
                    output.Write(GetClientAddress1(client));
                    break;
            }
        }

        /// <summary>
        /// Writes a client's payment terms as "NET n" or "Due on receipt". When a second argument
        /// parses as true, it writes the bare number of days instead.
        /// </summary>
        public static void ClientTermsOfPayment(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length < 1)
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientTermsOfPayment}}}} requires at least one argument. Usage {{{{#BO.ClientTermsOfPayment account:Client [valueAsNumber:bool]}}}}");
            if (args[0] is null)
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientTermsOfPayment}}}} -> Client passed as argument 1 is null");
            if (args[0] is not Clients)
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientTermsOfPayment}}}} expects first argument to be of type {nameof(Clients)}, but type {args[0].GetType().Name} was received");

            var client = args[0] as Clients;
            bool valueAsNumber = false;
            int terms = 0;

            // The flag is read only when exactly two arguments are given. Text that is not "true"
            // or "false" leaves it false, so the text form is written.
            if (args.Length == 2 && args[1] is not null)
                bool.TryParse(args[1]?.ToString(), out valueAsNumber);

            // Clients in group 1 always get 15 days, whatever their own TermsOfPayment holds.
            if (client!.ClientGroupId == 1)
                terms = 15;
            else
                terms = client.TermsOfPayment ?? 0;

            if (valueAsNumber)
                output.Write(terms);
            else
            {
                if (terms == 0)
                    output.Write("Due on receipt");
                else
                    output.Write($"NET {terms}");
            }
        }

        /// <summary>
        /// Block helper that renders its main block when the client has at least one contact not
        /// marked deleted, and its inverse block otherwise.
        /// </summary>
        public static void ClientHasContacts(EncodedTextWriter output, BlockHelperOptions options, Context context, Arguments arguments)
        {
            if (arguments.Length < 1)
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientHasContacts}}}} requires at least one argument. Usage is {{{{#BO.ClientHasContacts account:{nameof(Clients)}}}}}");

            //  If the client is null we write the inverse of { }
            if (arguments[0] is null)
            {
                options.Inverse(ref output, ref context);
                return;
            }
            if (arguments[0] is not Clients)
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientHasContacts}}}} requires the first argument to be of type {nameof(Clients)}, but '{arguments[0].GetType().Name}' was provided");

            bool hasContacts = false;
            var client = arguments[0] as Clients;

            // An empty or unloaded navigation collection is not taken as proof of no contacts, so
            // the database context is queried by ClientId as a fallback.
            if (client!.ClientContacts == null || client.ClientContacts.Count == 0)
            {
                var w8Ctx = GetW8Context(options);
                hasContacts = w8Ctx.ClientContacts.Any(contact => contact.ClientId == client.Id && contact.RecordDeleted == false);
            }
            else
                hasContacts = client.ClientContacts.Any(contact => contact.RecordDeleted == false);

            if (hasContacts)
                // ExecuteTemplate -> {{#}}
                options.Template(ref output, ref context);
            else
                // ExecuteInverse -> {{^}}
                options.Inverse(ref output, ref context);
        }
        /// <summary>
        /// Block helper that renders its block once per non-deleted contact of the client. A null
        /// client or a client with no live contacts renders nothing, not even an inverse block.
        /// </summary>
        public static void ClientEachContact(EncodedTextWriter output, BlockHelperOptions options, Context context, Arguments arguments)
        {
            if (arguments.Length < 1)
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientEachContact}}}} requires at least one argument. Usage is {{{{#BO.ClientEachContact account:{nameof(Clients)}}}}}");

            if (arguments[0] is null)
                return;

            if (arguments[0] is not Clients)
                throw new ScaleitHandlebarsException($"{{{{#BO.ClientEachContact}}}} requires the first argument to be of type {nameof(Clients)}, but '{arguments[0].GetType().Name}' was provided");

            var client = arguments[0] as Clients;
            List<ClientContacts> clientContacts = new List<ClientContacts>();

            if (client!.ClientContacts == null || client.ClientContacts.Count == 0)
            {
                var w8Ctx = GetW8Context(options);
                clientContacts = w8Ctx.ClientContacts.Where(contact => contact.ClientId == client.Id && contact.RecordDeleted == false).ToList();
            }
            else
                clientContacts = client.ClientContacts.Where(contact => contact.RecordDeleted == false).ToList();

            if (clientContacts.Count == 0)
                return;

            // Sets an "index" data variable to 1 before the contacts are handed to the shared
            // iteration routine.
            options.Data.CreateProperty("index", 1, out var index);
            IterateCollectionToTemplate(output, options, clientContacts);
        }
        /// <summary>
        /// Builds the street line: Address1 trimmed with newline characters removed, or an empty
        /// string when Address1 is null.
        /// </summary>
        public static string GetClientAddress1(Clients client)
        {
            if (client is null)
                throw new ArgumentNullException();

            return client.Address1?.Trim().Replace("\n", "") ?? string.Empty;
        }

        /// <summary>
        /// Builds the second line. When Address2 is blank, the line is the locality, e.g.
        /// "Springfield, VIC 3000"; otherwise it is Address2 with newlines removed.
        /// </summary>
        public static string GetClientAddress2(Clients client)
        {
            if (client is null)
                throw new ArgumentNullException();
            if (string.IsNullOrWhiteSpace(client.Address2))
                return $"{client.PostOffice}, {client.State} {client.PostCode?.PostCode}";
            return client.Address2.Trim().Replace("\n", "");
        }
        /// <summary>
        /// Builds the third line. It is empty when Address2 is blank, because the locality has
        /// already moved up to line two; otherwise it is the locality line.
        /// </summary>
        public static string GetClientAddress3(Clients client)
        {
            if (client is null)
                throw new ArgumentNullException();

            if (string.IsNullOrWhiteSpace(client.Address2))
                return string.Empty;
            return $"{client.PostOffice}, {client.State} {client.PostCode?.PostCode}";
        }
    }
}
