/*
 * Template helpers that split a client contact's stored name into first, middle and last parts.
 * The first and middle helpers trim the contact's Name and split it on single spaces, taking the
 * first or second token. The last-name helper reads the separate Surname field instead. Each
 * helper checks that it got exactly one ClientContacts argument before writing anything.
 */
using HandlebarsDotNet;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Text.RegularExpressions;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {
        /// <summary>
        /// Binds the three name helpers to their "BO." template names on the given Handlebars
        /// instance.
        /// </summary>
        public static void RegisterBOClientContactHelpers(IHandlebars handlebars)
        {
            handlebars.RegisterHelper("BO.ClientContactFirstName", ClientContactFirstName);
            handlebars.RegisterHelper("BO.ClientContactMiddleName", ClientContactMiddleName);
            handlebars.RegisterHelper("BO.ClientContactLastName", ClientContactLastName);
        }

        public static void ClientContactFirstName(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length != 1)
                throw new ScaleitHandlebarsException($"{{{{BO.ClientContactFirstName}}}} requires exactly one argument. Usage {{{{#BO.ClientContactFirstName contact:ClientContact}}}}");

            if (args[0] is not ClientContacts)
                throw new ScaleitHandlebarsException($"{{{{BO.ClientContactFirstName}}}} expects first argument to be of type '{nameof(ClientContacts)}' but '{args[0].GetType().Name}' was provided");

            var contact = args[0] as ClientContacts;
            // Splitting on a single space turns consecutive spaces into empty tokens, so "Ann
            // Lee" yields "Ann", "" and "Lee".
            var nameOfContact = contact!.Name.Trim().Split(' ');

            if (nameOfContact.Length != 0)
                output.Write(Regex.Replace(nameOfContact[0], @"\s+", ""));
        }

        public static void ClientContactMiddleName(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length != 1)
                throw new ScaleitHandlebarsException($"{{{{BO.ClientContactMiddleName}}}} requires exactly one argument. Usage {{{{#BO.ClientContactMiddleName contact:ClientContact}}}}");

            if (args[0] is not ClientContacts)
                throw new ScaleitHandlebarsException($"{{{{BO.ClientContactMiddleName}}}} expects first argument to be of type '{nameof(ClientContacts)}' but '{args[0].GetType().Name}' was provided");

            var contact = args[0] as ClientContacts;
            var nameOfContact = contact!.Name.Trim().Split(' ');

            // A single-word name such as "Ann" produces one token, so nothing is written for the
            // middle name.
            if (nameOfContact.Length > 1)
                output.Write(Regex.Replace(nameOfContact[1], @"\s+", ""));
        }

        public static void ClientContactLastName(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length != 1)
                throw new ScaleitHandlebarsException($"{{{{BO.ClientContactLastName}}}} requires exactly one argument. Usage {{{{#BO.ClientContactLastName contact:ClientContact}}}}");

            if (args[0] is not ClientContacts)
                throw new ScaleitHandlebarsException($"{{{{BO.ClientContactLastName}}}} expects first argument to be of type '{nameof(ClientContacts)}' but '{args[0].GetType().Name}' was provided");

            var contact = args[0] as ClientContacts;

            // Surname is written with every whitespace run removed, so "Van Dyke" becomes
            // "VanDyke".
            output.Write(Regex.Replace(contact!.Surname, @"\s+", ""));
        }
    }
}
