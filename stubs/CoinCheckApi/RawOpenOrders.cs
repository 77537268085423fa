// Stand-in for the exchange API client's open-orders answer: see CoinCheckClient.cs.
using System.Collections.Generic;

namespace CoinCheckApi.ApiBridge
{
    public class RawOpenOrders
    {
        public string success { get; set; }
        public List<OpenOrder> orders { get; set; }
    }

    public class OpenOrder
    {
        public string id { get; set; }
        public decimal pending_amount { get; set; }
    }
}
