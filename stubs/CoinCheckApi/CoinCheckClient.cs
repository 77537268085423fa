// Stand-in for the exchange API client and the exchange itself, which can't be had here.
// No HTTP: the market is ticker.json and the order book is orders.json, both in the folder the
// program starts in, so that they last from one start to the next.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CoinCheckApi.ApiBridge;
using Newtonsoft.Json;

namespace CoinCheckApi
{
    public enum OrderType { buy, sell, NONE }

    public enum ProductCode { BTC_JPY }

    public class Ticker
    {
        public decimal Last { get; set; }
        public decimal Bid { get; set; }
        public decimal Ask { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Volume { get; set; }
        public long TimeStamp { get; set; }
    }

    // An order as placed, and as kept in orders.json.
    public class OrderResponse
    {
        public string id { get; set; }
        public string order_type { get; set; }
        public decimal rate { get; set; }
        public decimal amount { get; set; }
        public string status { get; set; }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    public class DeleteOrderResponse
    {
        public bool success { get; set; }
        public string orderId { get; set; }
    }

    public class CoinCheckClient
    {
        private const string TickerPath = "ticker.json";
        private const string BookPath = "orders.json";

        /// <summary>
        /// The key, secret, product and last argument are all ignored, so nothing is signed and a
        /// wrong key fails nothing here, whereas the real exchange turns away private calls it
        /// cannot authenticate.
        /// </summary>
        public CoinCheckClient(string apiKey, string apiSecret, ProductCode productCode, int unused)
        {
        }

        public Task<Ticker> GetTicker() =>
            Task.FromResult(JsonConvert.DeserializeObject<Ticker>(File.ReadAllText(TickerPath)));

        public Task<OrderResponse> Buy(decimal rate, decimal amount) => Task.FromResult(place(OrderType.buy, rate, amount));

        public Task<OrderResponse> Sell(decimal rate, decimal amount) => Task.FromResult(place(OrderType.sell, rate, amount));

        public async Task<RawOpenOrders> GetMyOpenOrders()
        {
            var book = await matchedBook();
            return new RawOpenOrders
            {
                success = "true",
                orders = book.Where(o => o.status == "open")
                             .Select(o => new OpenOrder { id = o.id, pending_amount = o.amount })
                             .ToList()
            };
        }

        public async Task<DeleteOrderResponse> DeleteOrder(string id)
        {
            var book = await matchedBook();
            var order = book.FirstOrDefault(o => o.id == id && o.status == "open")
                        ?? throw new InvalidOperationException("order " + id + " is not open");
            order.status = "cancelled";
            save(book);
            return new DeleteOrderResponse { success = true, orderId = id };
        }

        private OrderResponse place(OrderType side, decimal rate, decimal amount)
        {
            if (rate <= 0 || amount <= 0)
            {
                throw new ArgumentException("invalid order: rate " + rate + ", amount " + amount);
            }
            var book = load();
            var order = new OrderResponse { id = (book.Count + 1).ToString(), order_type = side.ToString(), rate = rate, amount = amount, status = "open" };
            book.Add(order);
            save(book);
            return order;
        }

        // Closes each open order that the current market reaches, and saves the book.
        private async Task<List<OrderResponse>> matchedBook()
        {
            var ticker = await GetTicker();
            var book = load();
            foreach (var o in book.Where(o => o.status == "open"))
            {
                // An order the market reaches is closed for its whole amount at once, whereas a
                // real exchange can fill it in part and leave a smaller pending amount.
                if (o.order_type == "buy" ? ticker.Ask <= o.rate : ticker.Bid >= o.rate)
                {
                    o.status = "closed";
                }
            }
            save(book);
            return book;
        }

        private static List<OrderResponse> load() =>
            File.Exists(BookPath) ? JsonConvert.DeserializeObject<List<OrderResponse>>(File.ReadAllText(BookPath)) : new List<OrderResponse>();

        private static void save(List<OrderResponse> book) =>
            File.WriteAllText(BookPath, JsonConvert.SerializeObject(book, Formatting.Indented));
    }
}
