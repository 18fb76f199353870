/*
 * Wires every "BO." helper group into one Handlebars instance, so callers need a single call to
 * make the client, product, order-line, order and contact helpers available to templates.
 */
using HandlebarsDotNet;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {
        public static void RegisterBOHelpers(IHandlebars handlebars)
        {
            RegisterBOClientHelpers(handlebars);
            RegisterBOProductHelpers(handlebars);
            RegisterBOOrderLineHelpers(handlebars);
            RegisterBOOrdersHelpers(handlebars);
            RegisterBOClientContactHelpers(handlebars);
        }
    }
}
