using System.Collections.Generic;
using System.Linq;

// Get coin list from Crytocompare API https://min-api.cryptocompare.com/data/all/coinlist
namespace AutoMiner.Models.CoinList
{
    public class InfoCoinList
    {
        public string Response { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// GetCoins reads each value's Id, Name and FullName. The key is not used.
        /// </summary>
        public Dictionary<string, DataInfoListCoin> Data { get; set; }
    }
}
