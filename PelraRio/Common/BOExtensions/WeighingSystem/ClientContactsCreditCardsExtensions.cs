/*
 * Soft-deletes a client contact's credit card by flagging the record as deleted and stamping its
 * edit time in UTC; the row itself is never removed here.
 */
using PelraRio.APIModels.Request;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Threading.Tasks;

namespace PelraRio.Common.BOExtensions.WeighingSystem
{
    public static class ClientContactsCreditCardsExtensions
    {
        public static async Task DeleteAsync(this ClientContactsCreditCards self, String? merchantId = null)
        {
            self.RecordDeleted = true;
            self.RecordEdited = DateTime.UtcNow;
        }
    }
}
