/*
 * These tests run the built BotCC executable as a child process in a fresh temporary folder,
 * holding an InitParam.json built from the one next to the tests and a ticker.json that the stub
 * client reads as the market. They then check the exit code, the orders.json book the stub leaves,
 * orderNo.txt and the Shift_JIS logs. Some tests steer the market while the program runs: they
 * poll orders.json until it has placed an order, then rewrite ticker.json.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

// The double-start check makes two programs that run at once stop one another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BotCC.Tests
{
    // Each test starts the built program (apphost BotCC) in a fresh folder, as its users run it.
    public class ProgramTests
    {
        static ProgramTests()
        {
            // Without this provider, .NET Core has no Shift_JIS, and the Encoding.GetEncoding
            // calls in log and in SecondStartWhileOneRunsIsRefused would throw.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        // A folder holding src/InitParam.json with the given changes (the name "InitParam.json"
        // leaves the file out) and a ticker.json (unless bid is null).
        private static string layout(decimal? bid, decimal ask, params (string name, object value)[] changes)
        {
            string dir = Directory.CreateTempSubdirectory("botcc-").FullName;
            var init = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "InitParam.json")));
            // Zero intervals let the close checks run back to back. The changes are applied
            // afterwards, so a test can still set them, as the cancel test does with 1.
            init["MaeOrderCloseChkInt"] = 0;
            init["AtoOrderCloseChkInt"] = 0;
            foreach (var (name, value) in changes)
            {
                // A null value is stored as an empty string, because JToken.FromObject cannot take
                // null.
                init[name] = JToken.FromObject(value ?? "");
            }
            // "InitParam.json" is a marker name, not a setting: it leaves the file out so that
            // start-up finds no settings at all.
            if (!changes.Any(c => c.name == "InitParam.json"))
            {
                File.WriteAllText(Path.Combine(dir, "InitParam.json"), init.ToString());
            }
            if (bid != null)
            {
                setMarket(dir, bid.Value, ask);
            }
            return dir;
        }

        // Replaces ticker.json in one step, so that the running program never reads half a file.
        private static void setMarket(string dir, decimal bid, decimal ask)
        {
            string tmp = Path.Combine(dir, "ticker.tmp");
            File.WriteAllText(tmp, market(bid, ask));
            File.Move(tmp, Path.Combine(dir, "ticker.json"), true);
        }

        /// <summary>
        /// Only bid and ask matter to the stub, which fills buys on Ask and sells on Bid. The other
        /// fields just make a complete ticker.
        /// </summary>
        private static string market(decimal bid, decimal ask) =>
            new JObject { ["last"] = ask, ["bid"] = bid, ["ask"] = ask, ["high"] = ask, ["low"] = bid, ["volume"] = 1, ["timestamp"] = 1 }.ToString();

        private static Process start(string dir)
        {
            var p = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "BotCC")) { WorkingDirectory = dir, RedirectStandardOutput = true });
            // Standard output is drained in the background and thrown away, so that a full pipe
            // buffer never blocks the child.
            p.StandardOutput.ReadToEndAsync();
            return p;
        }

        private static int finish(Process p, int seconds = 30)
        {
            if (!p.WaitForExit(seconds * 1000))
            {
                // On timeout the whole process tree is killed, so no stray bot keeps writing into
                // the folder.
                p.Kill(true);
                Assert.Fail("BotCC did not end in " + seconds + " s");
            }
            return p.ExitCode;
        }

        private static int run(string dir) => finish(start(dir));

        private static void waitFor(Func<bool> done)
        {
            // This polls up to 200 times, 100 ms apart, about 20 s in all, and then returns even
            // if the condition never came true. The asserts that follow catch that case.
            for (int i = 0; i < 200 && !done(); i++)
            {
                Thread.Sleep(100);
            }
        }

        private static JArray orders(string dir)
        {
            try
            {
                return JArray.Parse(File.ReadAllText(Path.Combine(dir, "orders.json")));
            }
            catch (Exception)   // not there yet, or being written
            {
                return new JArray();
            }
        }

        private static string log(string dir) =>
            string.Concat(Directory.GetFiles(dir, "CCBchAuto_*.txt").Select(f => File.ReadAllText(f, Encoding.GetEncoding("Shift_JIS"))));

        private static string orderNo(string dir) => File.ReadAllText(Path.Combine(dir, "orderNo.txt"));

        [Fact]
        public void BuyEntrySizedByMoneyRunsEveryCycle()
        {
            // Buy entry: Ask 1000000 + MaeSabun 1000 = 1001000, which Ask reaches. Exit sell:
            // 1001000 + 5000 = 1006000, which Bid 1010000 reaches. So every order closes on its
            // first check.
            string dir = layout(1010000m, 1000000m, ("InitValue", 100000m), ("MaeSabun", 1000m), ("AtoSabun", 5000m), ("RunCntMax", 2));

            Assert.Equal(0, run(dir));
            var book = orders(dir);
            Assert.Equal(new[] { "buy", "sell", "buy", "sell" }, book.Select(o => (string)o["order_type"]));
            Assert.All(book, o => Assert.Equal("closed", (string)o["status"]));
            Assert.Equal(1001000m, (decimal)book[0]["rate"]);
            // 100000 / 1001000 = 0.0999000…, cut to four places.
            Assert.Equal(0.0999m, (decimal)book[0]["amount"]);
            Assert.Equal(1006000m, (decimal)book[1]["rate"]);
            Assert.Equal(0.0994m, (decimal)book[1]["amount"]);   // 1001000 * 0.0999 / 1006000, cut down
            // orderNo.txt holds the latest order id, and the stub numbers orders 1, 2, 3… in the
            // order they are placed.
            Assert.Equal("4", orderNo(dir));
            Assert.Contains("Ask: 1000000", log(dir));
            Assert.Contains("Order is  Closed !", log(dir));
        }

        [Theory]
        [InlineData("sell")]
        [InlineData("sel")]     // any word but "buy" makes a sell entry
        public void SellEntrySizedByQuantityExitsWithABuyOfTheSameAmount(string entryType)
        {
            // Sell entry: Bid 1010000 − 1000 = 1009000. Exit buy: 1009000 − 5000 = 1004000, which
            // Ask 1000000 reaches. Both orders keep the quantity 0.05.
            string dir = layout(1010000m, 1000000m, ("MaeOrderType", entryType), ("BaseCurrOrAmount", "amount"), ("FixBaseCurrOrAmount", "AMOUNT"),
                                ("InitValue", 0.05m), ("MaeSabun", -1000m), ("AtoSabun", -5000m), ("RunCntMax", 1));

            Assert.Equal(0, run(dir));
            var book = orders(dir);
            Assert.Equal(new[] { "sell", "buy" }, book.Select(o => (string)o["order_type"]));
            Assert.Equal(1009000m, (decimal)book[0]["rate"]);
            Assert.Equal(1004000m, (decimal)book[1]["rate"]);
            Assert.All(book, o => Assert.Equal(0.05m, (decimal)o["amount"]));
        }

        [Fact]
        public void EntryThatWaitsTooLongIsCancelledAndPlacedAgain()
        {
            // The buy entry at 1000000 − 1000 = 999000 is below Ask, so it stays open through
            // three checks 1 s apart and is then cancelled.
            string dir = layout(990000m, 1000000m, ("MaeSabun", -1000m), ("MaeOrderCloseChkCnt", 3), ("MaeOrderCloseChkInt", 1), ("RunCntMax", 1));

            var p = start(dir);
            waitFor(() => orders(dir).Count == 1);
            // Ask 1001000 still leaves the first order at 999000 unfilled, and the replacement
            // entry is priced from it at 1000000.
            setMarket(dir, 990000m, 1001000m);
            waitFor(() => orders(dir).Count == 2);
            // This crossed market fills the replacement buy on Ask and lets Bid reach the exit
            // sell.
            setMarket(dir, 1010000m, 990000m);

            Assert.Equal(0, finish(p));
            var book = orders(dir);
            Assert.Equal(new[] { "cancelled", "closed", "closed" }, book.Select(o => (string)o["status"]));
            Assert.Equal(1000000m, (decimal)book[1]["rate"]);
            Assert.Equal("sell", (string)book[2]["order_type"]);
            Assert.Contains("Order Cancel OK", log(dir));
        }

        [Fact]
        public async Task EntryWhoseCancelFailsWhileItIsOpenStopsTheRun()
        {
            // ticker.json is a pipe here, so that each read of the market gets the next reply:
            // the price, a check, the cancel (which an unreadable reply makes fail), a check.
            string dir = layout(null, 0m, ("MaeSabun", -1000m), ("MaeOrderCloseChkCnt", 2));
            string pipe = Path.Combine(dir, "ticker.json");
            // Each open, write and close of the FIFO hands exactly one reply to one read of
            // ticker.json.
            Process.Start("mkfifo", pipe).WaitForExit();
            string unfilled = market(990000m, 1000000m);
            var p = start(dir);
            foreach (string reply in new[] { unfilled, unfilled, "{", unfilled })
            {
                // Writing to a FIFO blocks until the program opens it to read, so the wait is
                // bounded at 30 s.
                await Task.Run(() => File.WriteAllText(pipe, reply)).WaitAsync(TimeSpan.FromSeconds(30));
                await Task.Delay(300);   // lets the reader close before the next reply opens the pipe
            }

            // The "{" reply makes the stub's GetTicker throw inside DeleteOrder before the status
            // changes. The order is therefore still open when the run stops with 99.
            Assert.Equal(99, finish(p));
            Assert.Equal("open", (string)Assert.Single(orders(dir))["status"]);
            Assert.Equal("1", orderNo(dir));
            Assert.Contains("Order Open", log(dir));
        }

        [Fact]
        public void ExitThatNeverFillsEndsTheRunAndBlocksTheNextStart()
        {
            // The exit sell is priced 100000 above the entry, out of reach of Bid 990000, so it is
            // still open after its three checks. The run ends with 0 without a second cycle.
            string dir = layout(990000m, 1000000m, ("AtoSabun", 100000m), ("AtoOrderCloseChkCnt", 3), ("RunCntMax", 2));

            Assert.Equal(0, run(dir));
            Assert.Equal(2, orders(dir).Count);
            Assert.Equal("open", (string)orders(dir)[1]["status"]);
            Assert.Equal("2", orderNo(dir));

            // The second start finds order 2 still open, ends with 1 and places nothing.
            Assert.Equal(1, run(dir));
            Assert.Contains("OrderID : 2 Order Open!!", log(dir));
            Assert.Equal(2, orders(dir).Count);
        }

        [Theory]
        [InlineData("InitParam.json", null)]
        [InlineData("ApiKey", "U2AdeRAiT1+TJJFASXeXXe27msT5kCsfT77d6EpQRFv=")]   // encrypted under another key
        [InlineData("InitValue", 0)]
        [InlineData("BaseCurrOrAmount", "yen")]
        public void StartUpRefusesBadSettings(string name, object value)
        {
            string dir = layout(990000m, 1000000m, (name, value));

            Assert.Equal(99, run(dir));
            // Any list, place or cancel call would make the stub save orders.json, so its absence
            // shows the program stopped before trading.
            Assert.False(File.Exists(Path.Combine(dir, "orders.json")));
            // NoRunErr.txt is expected only for a missing settings file or an unreadable key, not
            // for a bad InitValue or an unknown sizing word.
            Assert.Equal(name is "InitParam.json" or "ApiKey", File.Exists(Path.Combine(dir, "NoRunErr.txt")));
        }

        [Fact]
        public void SecondStartWhileOneRunsIsRefused()
        {
            // An entry buy at 999000 that never fills, checked 100 times 1 s apart, keeps the
            // first run alive for about 100 s.
            string dir = layout(990000m, 1000000m, ("MaeSabun", -1000m), ("MaeOrderCloseChkCnt", 100), ("MaeOrderCloseChkInt", 1));
            using var first = start(dir);
            try
            {
                waitFor(() => orders(dir).Count == 1);

                Assert.Equal(99, run(dir));
                // The refusal is written to NoRunErr.txt in Shift_JIS, naming the double start.
                Assert.Contains("二重起動", File.ReadAllText(Path.Combine(dir, "NoRunErr.txt"), Encoding.GetEncoding("Shift_JIS")));
            }
            finally
            {
                // Without this, the first run would go on polling for about 100 s after the test
                // ends.
                first.Kill(true);
            }
        }

        [Fact]
        public void UnreadablePriceAndRefusedOrderEndWithTheirCodes()
        {
            // With no ticker.json, the stub's File.ReadAllText throws, and the test expects exit
            // code 1.
            string noTicker = layout(null, 0m);
            Assert.Equal(1, run(noTicker));
            Assert.Contains("Not Get Last Price!!", log(noTicker));

            // 50 yen buys only about 0.00005 at a price near 1000000, and the test expects that
            // order to be refused with exit code 2.
            string tooSmall = layout(990000m, 1000000m, ("InitValue", 50m));
            Assert.Equal(2, run(tooSmall));
            Assert.Contains("Order Error!", log(tooSmall));
        }
    }
}
