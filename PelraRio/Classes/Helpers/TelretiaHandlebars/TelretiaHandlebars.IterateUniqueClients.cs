/*
 * Renders a block once per distinct client found in a datasource of orders. It reads the
 * datasource and the database context from the options, then rejects an empty source or one whose
 * first item is not Orders. Next it gathers each order's client, taking the loaded Client when
 * present and otherwise looking it up by ClientId. The list then goes to
 * IterateCollectionToTemplate.
 */
using System.Collections.Generic;
using System.Linq;
using HandlebarsDotNet;
using PelraRio.Common.Extensions;
using PelraRio.Common.Helpers;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {
        private static void IterateUniqueClients(EncodedTextWriter output, BlockHelperOptions options)
        {

            var dataSource = GetDataSource(options);
            var w8Ctx = GetW8Context(options);

            if (CollectionHelper.IsNullOrEmpty(dataSource))
            {
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException(
                    $"{{{{#Each.EntityInSource}}}} requires a datasource of 'Orders', but no datasource is supplied");
            }

            if (!(dataSource[0] is Orders))
            {
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException(
                    $"{{{{#Each.EntityInSource}}}}  requires a datasource of 'Orders', current datasource is of type {dataSource[0].GetType().Name}");
            }

            var clients = new List<Clients>();

           foreach (Orders order in dataSource)
            {
                // Orders whose ClientId is null or zero are skipped, and the Any check keeps one
                // client per Id in first-seen order, so orders with ClientId 5, 5, 7 yield two
                // clients: 5 then 7.
                if (order.ClientId != null && order.ClientId != 0 && clients.Any(client => client.Id == order.ClientId) == false)
                {
                    if (order.Client != null)
                    {
                        clients.Add(order.Client);
                    }
                    else
                    {
                        // Find checks entities already tracked by the context before querying the
                        // database; if no row matches it returns null, and nothing is added to
                        // the list.
                        var foundClient = w8Ctx.Clients.Find(order.ClientId);
                        if (foundClient != null)
                        {
                            clients.Add(foundClient);
                        }
                    }                    
                }
            }

            // If no order had a client, the list is empty.
            IterateCollectionToTemplate(output, options, clients);
        }
    }
}
