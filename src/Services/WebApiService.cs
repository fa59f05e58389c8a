/*
 * Fetches coin data over HTTP from hosts read from the ApiHost and SnapshotHost app settings, with
 * built-in defaults when these are unset. GetCoins loads the full coin list, then handles each
 * entry whose symbol is in a fixed accept list. For each such entry it requests a snapshot for
 * block data and a price request for BTC, USD and EUR. Every request goes through one static
 * HttpClient and blocks on Result.
 */
using AutoMiner.Models;
using AutoMiner.Models.CoinList;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;

namespace AutoMiner.Services
{
    public static class WebApiService
    {
        /// <summary>
        /// Shared by every request, so default headers set by one method stay in place for later
        /// calls, including those from GetInfoCoin, which sets none itself.
        /// </summary>
        static HttpClient client = new HttpClient();

        static void ShowCoin(InfoCoin infoCoin)
        {
        }

        /// <summary>
        /// Returns null on a non-success status; exceptions are not caught here and reach the
        /// caller.
        /// </summary>
        static InfoCoin GetInfoCoin(string path)
        {
            InfoCoin infoCoin = null;
            HttpResponseMessage response = client.GetAsync(path).Result;
            if (response.IsSuccessStatusCode)
            {
                infoCoin = response.Content.ReadAsAsync<InfoCoin>().Result;
            }

            return infoCoin;
        }


        /// <summary>
        /// Sets the JSON Accept header, then returns the deserialized list, or null on a
        /// non-success status.
        /// </summary>
        static InfoCoinList GetInfoCoinList(string path)
        {
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            InfoCoinList infoCoinList = null;
            HttpResponseMessage response = client.GetAsync(path).Result;
            if (response.IsSuccessStatusCode)
            {
                infoCoinList = response.Content.ReadAsAsync<InfoCoinList>().Result;
            }
            return infoCoinList;
        }


        /// <summary>
        /// Builds one Coin per coin-list entry whose symbol is in acceptCoins, in dictionary order.
        /// Each match costs a snapshot request and a price request; a coin whose snapshot or
        /// prices cannot be had is left out, and the list is empty when the coin list cannot be had.
        /// </summary>
        public static List<Coin> GetCoins()
        {
            InfoCoinList infoCoinList = GetCoinList();
            List<Coin> coins = new List<Coin>();
            // Covers both failure results of GetCoinList: null after a non-success status, and an
            // empty InfoCoinList with null Data after an exception.
            if (infoCoinList?.Data == null)
                return coins;

            List<string> acceptCoins = new List<string> { "LTC", "BTC", "ETH", "DGB", "GBX", "XZC", "SIA", "XLM", "TZC" };

           foreach (KeyValuePair<string, DataInfoListCoin> pair in infoCoinList.Data)
            {
                // Built before the symbol check; kept only if the symbol matches and both requests
                // succeed.
                Coin coin = new Coin() { Id = pair.Value.Id, Name = pair.Value.FullName };

                if (coin.Id != string.Empty)
                {
                    // Compares the entry's symbol (Name) with each accepted symbol; the accept
                    // list has no repeats, so an entry matches at most once.
                    foreach(string item in acceptCoins)
                    {
                        if (pair.Value.Name == item)
                        {
                            Uri uri = new Uri((ConfigurationManager.AppSettings["SnapshotHost"] ?? "https://www.cryptocompare.com") + "/api/data/coinsnapshotfullbyid/?id=" + pair.Value.Id);
                            InfoCoin infoCoin = GetInfoCoin(uri.AbsoluteUri);
                            // Continuing moves to the next accepted symbol, which cannot match
                            // this entry, so the coin is dropped.
                            if (infoCoin?.Data?.General == null)
                                continue;

                            decimal dNetHashesPerSecond;
                            decimal dBlockTime;
                            decimal dBlockReward;

                            NumberStyles style;
                            CultureInfo culture;
                            // Allows digits, a decimal point and comma separators only; a sign or
                            // exponent makes TryParse fail, which leaves that field at 0, and
                            // revenue then comes out as 0.
                            style = NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;
                            culture = CultureInfo.InvariantCulture;
                            if (decimal.TryParse(infoCoin.Data.General.NetHashesPerSecond, style, culture, out dNetHashesPerSecond))
                            {
                                // Stored in millions of hashes per second, e.g. 2500000000 becomes
                                // 2500; the hashrate typed in the form is divided by this value.
                                dNetHashesPerSecond /= 1000000;
                                coin.NetworkHash = dNetHashesPerSecond;
                            }
                            if(decimal.TryParse(infoCoin.Data.General.BlockTime, style, culture, out dBlockTime))
                            {
                                coin.BlockTime = dBlockTime;
                            }
                            if (decimal.TryParse(infoCoin.Data.General.BlockReward, style, culture, out dBlockReward))
                            {
                                coin.BlockReward = dBlockReward;
                            }
                            coin.ExchangeCoin = GetExchangeCoin(pair.Value.Name);
                            if (coin.ExchangeCoin == null)
                                continue;
                            // Reads the EUR and USD entries of the price map returned for this
                            // symbol.
                            coin.Euro = coin.ExchangeCoin["EUR"];
                            coin.Usd = coin.ExchangeCoin["USD"];

                            coins.Add(coin);
                        }
                    }

                }
               
                
            }

            return coins;
        }

        /// <summary>
        /// Returns one symbol's prices keyed by currency code; an exception is written to the
        /// console and, like a non-success status, gives null.
        /// </summary>
        static Dictionary<string, decimal> GetExchangeCoin(string coinName)
        {
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            Dictionary<string, decimal> exchangeCoin = null;
            Uri uri = new Uri((ConfigurationManager.AppSettings["ApiHost"] ?? "https://min-api.cryptocompare.com") + "/data/price?fsym=" + coinName + "&tsyms=BTC,USD,EUR");
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    exchangeCoin = response.Content.ReadAsAsync<Dictionary<string, decimal>>().Result;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return exchangeCoin;
        }

        /// <summary>
        /// An exception leaves the fresh InfoCoinList with null Data, while a non-success status
        /// returns null from GetInfoCoinList.
        /// </summary>
        static InfoCoinList GetCoinList()
        {
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            InfoCoinList root = new InfoCoinList();
            try
            {
                Uri uri = new Uri((ConfigurationManager.AppSettings["ApiHost"] ?? "https://min-api.cryptocompare.com") + "/data/all/coinlist");
                root = GetInfoCoinList(uri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return root;
        }

        /// <summary>
        /// Fetches one fixed snapshot and the coin list, passes the snapshot to ShowCoin, then
        /// waits for a console line.
        /// </summary>
        public static void Run()
        {
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            try
            {
                Uri uriInfoCoin = new Uri(@"https://www.cryptocompare.com/api/data/coinsnapshotfullbyid/?id=398705");

                // Get the coin info
                InfoCoin infoCoin = GetInfoCoin(uriInfoCoin.AbsoluteUri);
                // Get all Coins
                GetCoinList();



                // Display the coin
                ShowCoin(infoCoin);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            Console.ReadLine();
        }
    }
}
