/*
 * Estimates daily euro revenue as the miner's share of the network hash rate, times the coins
 * minted per day, times the euro price.
 */
using AutoMiner.Models;

namespace AutoMiner.Services
{
    public static class RevenueCalculatorService
    {
        static public decimal CalculateRevenueEuro(Coin coin, decimal hashesPerSecond)
        {
            // Any input that is not positive gives 0.
            if(hashesPerSecond > 0 && coin.NetworkHash > 0 && coin.BlockTime > 0 && coin.BlockReward > 0)
            {
                // With a 150 s block time, 86400 / 150 gives 576 blocks per day.
                decimal blocksPerDay = 24 * 3600 / coin.BlockTime;
                decimal coinPerDay = blocksPerDay * coin.BlockReward;
                decimal revenue = (hashesPerSecond / coin.NetworkHash) * coinPerDay * coin.Euro;
                return revenue;
            }

            return 0;
        }
    }
}
