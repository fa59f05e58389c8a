// Stands in for the coin-rates web service: answers the coin list, coin snapshot and price addresses from rates.json.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace RatesServer
{
    public static class Server
    {
        /// <summary>Listens on 127.0.0.1:port; the data file is read for each request.</summary>
        public static HttpListener Start(int port, string dataFile)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Serve(listener.GetContext(), dataFile); }
                    catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5077;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "rates.json");
            Start(port, dataFile);
            Console.WriteLine("Rates stand-in listening on http://127.0.0.1:" + port + "/ with " + dataFile);
            Thread.Sleep(Timeout.Infinite);
        }

        static void Serve(HttpListenerContext context, string dataFile)
        {
            JArray coins = File.Exists(dataFile) ? (JArray)JObject.Parse(File.ReadAllText(dataFile))["Coins"] : null;
            var query = context.Request.QueryString;
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            JObject answer;
            if (coins == null)
            {
                // Without its data the service is unavailable.
                context.Response.StatusCode = 503;
                answer = Error("The service is unavailable.");
            }
            else if (path == "/data/all/coinlist")
            {
                answer = Success("Coin list");
                answer["Data"] = new JObject(coins.Select(c => new JProperty((string)c["Name"],
                    new JObject { ["Id"] = c["Id"], ["Name"] = c["Name"], ["FullName"] = c["FullName"] })));
            }
            else if (path == "/api/data/coinsnapshotfullbyid")
            {
                JToken coin = coins.FirstOrDefault(c => (string)c["Id"] == query["id"] && c["General"] != null);
                answer = coin == null ? Error("There is no coin with the id " + query["id"] + ".") : Success("Coin snapshot");
                if (coin != null)
                    answer["Data"] = new JObject { ["General"] = coin["General"] };
            }
            else if (path == "/data/price")
            {
                JToken coin = coins.FirstOrDefault(c => (string)c["Name"] == query["fsym"] && c["Prices"] != null);
                answer = coin == null ? Error("There is no data for the symbol " + query["fsym"] + ".") : new JObject();
                foreach (string tsym in coin == null ? new string[0] : (query["tsyms"] ?? "").Split(','))
                    if (coin["Prices"][tsym] != null)
                        answer[tsym] = coin["Prices"][tsym];
            }
            else
            {
                // Any path other than these three gets a 404 here, though the service this
                // imitates answers many more endpoints.
                context.Response.StatusCode = 404;
                answer = Error("Unknown path " + path + ".");
            }
            byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        static JObject Success(string message) => new JObject { ["Response"] = "Success", ["Message"] = message };

        static JObject Error(string message) => new JObject { ["Response"] = "Error", ["Message"] = message };
    }
}
