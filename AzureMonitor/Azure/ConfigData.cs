/*
 * Process-wide static settings; the print API base URL must be set before pinging.
 */
namespace AzureMonitor.Azure
{
    public class ConfigData
    {
        public static int DORTELORDatabasePooling { get; set; }
        public static string StoreId { get; set; }
        public static string DORTELORPrintAPIURLProduction { get; set; }
       

    }
}
