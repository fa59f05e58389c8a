// https://www.cryptocompare.com/api/data/coinsnapshotfullbyid/?id=1182

namespace AutoMiner.Models
{
    /// <summary>
    /// Shape of a coin snapshot response; only Data.General is read from it.
    /// </summary>
    public class InfoCoin
    {
        public int Id { get; set; }
        public string Response { get; set; }
        public string Message { get; set; }
        public Data Data { get; set; }
    }

    public class Data
    {
        public General General { get; set; }
    }

    public class General
    {
        /// <summary>
        /// Numeric values arrive as text; WebApiService parses the hash rate, block time and block
        /// reward with invariant culture.
        /// </summary>
        public string NetHashesPerSecond { get; set; }
        public string BlockTime { get; set; }
        public string BlockReward { get; set; }
        public string ExchangeRateEuro { get; set; }
        public string ExchangeRateUsd { get; set; }
        public string Revenue { get; set; }
    }
}
