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
                 
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                 var client1 = new RestClient(ConfigData.DORTELORPrintAPIURLProduction);     
                 var request1 = new RestRequest("printers", Method.POST);
                 request1.AddHeader("Content-Type", "application/json");
                 request1.AddParameter("application/json", "{\"storeId\":\"" + storeId + "\"}" , ParameterType.RequestBody);

                 var response1 = (RestResponse)await client1.ExecuteAsync(request1); 
                 
            }
            catch (System.Exception ex)
            {
                MivaTor.Logger.WriteException(ex, "");
            }
             
        }

    }
}
