namespace AutoMiner.Models.CoinList
{
    /// <summary>
    /// One entry of the coin list's Data.
    /// </summary>
    public class DataInfoListCoin
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
    }
}
