/*
 * One coin's id and names, its euro and dollar prices, the hash rate, block time and block reward
 * used for revenue, and a map of currency codes to prices.
 */
using System.Collections.Generic;


namespace AutoMiner.Models
{
    public class Coin
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public string FullName { get; set; }

        public decimal Usd { get; set; }
        public decimal Euro { get; set; }
        public decimal NetworkHash { get; set; }
        public decimal BlockTime { get; set; }
        public decimal BlockReward { get; set; }

        public Dictionary<string, decimal> ExchangeCoin { get; set; }
    }
}
