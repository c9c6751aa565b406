// Stand-in for the DORTELOR print API, which can't be had here.
// Serves only what AzureMonitor calls: POST /printers with a JSON body holding storeId.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DortelorPrintApi
{
    public class PrintApi
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, int> _pings = new Dictionary<string, int>();

        public PrintApi(string prefix)
        {
            _listener.Prefixes.Add(prefix);
        }

        /// <summary>
        /// Pings counted so far for a store
        /// </summary>
        public int Pings(string storeId)
        {
            lock (_pings)
            {
                _pings.TryGetValue(storeId, out int count);
                return count;
            }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // Listener closed
                }

                int status = 404;
                string body = "";
                HttpListenerRequest request = context.Request;
                if (request.HttpMethod == "POST" && request.Url.AbsolutePath.TrimEnd('/') == "/printers")
                {
                    string storeId = ReadStoreId(request);
                    if (string.IsNullOrEmpty(storeId))
                    {
                        status = 400;
                        body = "{\"error\":\"storeId is required\"}";
                    }
                    else
                    {
                        status = 200;
                        body = new JavaScriptSerializer().Serialize(new { storeId, pings = Count(storeId) });
                    }
                }

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// storeId of a JSON body, null when the body is not JSON or has none
        /// </summary>
        private static string ReadStoreId(HttpListenerRequest request)
        {
            if (request.ContentType == null || !request.ContentType.StartsWith("application/json"))
            {
                return null;
            }

            try
            {
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    Dictionary<string, object> json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    return json != null && json.TryGetValue("storeId", out object storeId) ? storeId as string : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private int Count(string storeId)
        {
            int count;
            lock (_pings)
            {
                _pings.TryGetValue(storeId, out count);
                _pings[storeId] = ++count;
            }
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}", DateTime.Now, storeId, count);
            return count;
        }
    }
}
