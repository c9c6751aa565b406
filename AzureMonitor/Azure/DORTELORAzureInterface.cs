/*
 * Posts a store id as JSON to the print API's printers endpoint, using the base URL from
 * ConfigData, and logs any thrown exception instead of rethrowing it.
 */
using AzureMonitor;
using System.Net;
using System.Threading.Tasks;
using RestSharp;

namespace AzureMonitor.Azure
{
    public class DORTELORAzureInterface
    {
        public static async Task PingDORTELORDatabase(string storeId)
        {
            try
            {
                 
                // Selects TLS 1.2 process-wide before the request is sent.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                 var client = new RestClient(ConfigData.DORTELORPrintAPIURLProduction);     
                 var request = new RestRequest("printers", Method.POST);
                 request.AddHeader("Content-Type", "application/json");
                 // For storeId 42 the body becomes {"storeId":"42"}.
                 request.AddParameter("application/json", "{\"storeId\":\"" + storeId + "\"}" , ParameterType.RequestBody);

                 await client.ExecuteAsync(request);
                 
            }
            catch (System.Exception ex)
            {
                MivaTor.Logger.WriteException(ex, "");
            }
             
        }

    }
}
