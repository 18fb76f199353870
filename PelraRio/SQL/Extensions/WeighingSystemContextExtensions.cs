/*
 * Ensures that four inventory scalar functions exist, running SQLFiles/InventoryFunctions.sql when
 * the bulk check finds any one missing, so the script may meet some that are already present.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.SQL.Extensions
{
    public static class WeighingSystemContextExtensions
    {
        public static async Task ProvisionForInventoryAsync(this WeighingSystemContext self)
        {
            List<string> filesToCatch = new List<string>()
            {
                "Fn_StockInOnDate",
                "Fn_StockOutOnDate",
                "Fn_WeightFromDefaultMU",
                "Fn_StockOnDate"
            };

            if (!await self.Database.HasScalarFunctionsBulkAsync(filesToCatch))
            {
                try
                {
                    _ = self.Database.ExecuteFromFile("SQLFiles/InventoryFunctions.sql");
                }
                catch (Exception ex)
                {
                    // Any execution error is rethrown as a plain Exception with only its message,
                    // without the original kept as InnerException.
                    throw new Exception("Failed to provision inventory functions: " + ex.Message);
                }
            }
        }
    }
}
