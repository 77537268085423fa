/*
 * Runs a repeating two-leg limit-order cycle on the BTC_JPY pair through CoinCheckClient. Each
 * cycle places an entry order priced from the ticker and waits for it to fill, cancelling and
 * re-placing it at a fresh price when polling runs out. It then places the opposite exit order
 * priced off the entry fill. Main drives the whole flow, while the helpers wrap async client calls
 * in Task.Run(...).Wait() and pass results through static fields such as orderPrice, orderAmount,
 * totalMoney and lastOrderId. The live order's id is kept in a file so a restart stops while that
 * order is still open, and fatal problems end the process through Environment.Exit with distinct
 * codes.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using CoinCheckApi;
using Newtonsoft.Json;

namespace BotCC
{
    /// <summary>
    /// All state is static and shared across Main and the helpers, so the order of helper calls in
    /// Main matters: each helper reads fields the previous one wrote.
    /// </summary>
    class Program
    {
        private const string APIKey = "";        // Please enter your api key
        private const string APISecret = "";     // Please enter your api secret
        /// <summary>
        /// Relative to the working directory; used for errors that happen before logPath is known
        /// or the init file is loaded.
        /// </summary>
        private const string InitErrLogPath = "NoRunErr.txt";
        /// <summary>
        /// JSON file deserialized into InitParam by readInitParams.
        /// </summary>
        private const string initParamsPath = "InitParam.json";
        /// <summary>
        /// Passed to AltObject.DecryptString to turn the stored ApiKey and ApiSecret into usable
        /// credentials.
        /// </summary>
        private const string cryptKey = "YOUR_CRYPT_KEY";
        /// <summary>
        /// Created only after all parameter checks pass; every exchange call goes through this
        /// instance.
        /// </summary>
        private static CoinCheckClient client;
        /// <summary>
        /// Set once in Main from TradeLogFld plus a start timestamp, so each process run writes its
        /// own log.
        /// </summary>
        private static string logPath;

        /// <summary>
        /// These three defaults are replaced by the values read from the init file before any use.
        /// </summary>
        private static string lastCloseOrderFilePath = @"E:\AutoTradeLastOrder\CC\lastOrder.txt";
        private static string orderNoFileName = @"E:\AutoTradeLastOrder\CC\orderNo.txt";
        private static string tradeLogFld = @"E:\AutoTradeLog\CCBotLog\";

        /// <summary>
        /// Entry side of each cycle; atoOrderType is always the opposite side and is used for the
        /// exit.
        /// </summary>
        private static OrderType maeOrderType = OrderType.buy;
        private static OrderType atoOrderType = OrderType.sell;
        /// <summary>
        /// Cleared by orderPost and set by SendOrder on success, so an empty value after a post
        /// means the order was not placed.
        /// </summary>
        private static string lastOrderId = "";
        /// <summary>
        /// Entry price times entry amount, kept so the exit amount can be sized to the same money
        /// value.
        /// </summary>
        private static decimal totalMoney = 0;
        private static string ErrMsg = "";

        /// <summary>
        /// Written by chkOrderClose on each poll; the next four fields only hold the latest poll's
        /// results.
        /// </summary>
        private static CoinCheckApi.ApiBridge.RawOpenOrders orders = null;
        private static String rslt = "";
        private static int orderCnt = 0;
        private static decimal pendingAmount = 0;

        private static OrderResponse lastOrder = null;
        /// <summary>
        /// Ticker price used as the base for the entry order price.
        /// </summary>
        private static decimal lastPrice = 0;
        /// <summary>
        /// orderPrice and orderAmount are the inputs SendOrder uses; SendOrder then overwrites
        /// orderPrice with the rate the exchange returned.
        /// </summary>
        private static decimal orderAmount = 0;
        private static decimal orderPrice = 0;
        private static InitParam initParam;

        [STAThread]
        static void Main(string[] args)
        {
            // Registering the code-pages provider makes Encoding.GetEncoding("Shift_JIS")
            // available; txtFileOut and the file readers depend on it and would otherwise fail.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            Boolean cancelEndFlg = false;
            bool allEndFlg = false;

            // 起動中チェック
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                // 既に起動しているため強制終了
                txtFileOut(InitErrLogPath, "二重起動しました");
                // A second copy would share the order-number file and place competing orders, so
                // the newer process exits.
                Environment.Exit(99);
            }

            // 初期化ファイル　読み込み
            if ( !readInitParams() )
            {
                // Without parameters nothing else can run, and logPath is not set yet, so the
                // error goes to InitErrLogPath.
                txtFileOut(InitErrLogPath, "初期パラメータファイル読み込み不正");
                Environment.Exit(99);
            }
            // パラメータファイルよりパス読み込み
            lastCloseOrderFilePath = initParam.LastCloseOrderFilePath;
            orderNoFileName = initParam.OrderNoFileName;
            tradeLogFld = initParam.TradeLogFld;
            // Plain concatenation, so TradeLogFld must end with a path separator.
            logPath = tradeLogFld + "CCBchAuto_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
            // Compared case-insensitively, and any value other than buy makes the entry side sell.
            maeOrderType = (initParam.MaeOrderType.ToLower() == "buy" ) ? OrderType.buy : OrderType.sell;
            // The exit is always the opposite of the entry.
            atoOrderType = (maeOrderType == OrderType.sell) ? OrderType.buy : OrderType.sell;

            // 鍵情報　暗号化解除
            try
            {
                // An empty result or any exception during decryption ends the run with code 99; on
                // success the plaintext replaces the stored value so the client receives usable
                // credentials.
                string decStr = AltObject.DecryptString(initParam.ApiKey, cryptKey);
                if ( string.IsNullOrEmpty( decStr ) )
                {
                    txtFileOut(InitErrLogPath, "ApiKeyが不正です");
                    Environment.Exit(99);
                }
                else
                {
                    initParam.ApiKey = decStr;
                }
                decStr = AltObject.DecryptString(initParam.ApiSecret, cryptKey);
                if (string.IsNullOrEmpty(decStr))
                {
                    txtFileOut(InitErrLogPath, "ApiSecretが不正です");
                    Environment.Exit(99);
                }
                else
                {
                    initParam.ApiSecret = decStr;
                }
            }
            catch (Exception)
            {
                txtFileOut(InitErrLogPath, "ApiKeyまたはApiSecretが不正です");
                Environment.Exit(99);
            }

            // Overrides whatever the file set, so the exit-order retry branch in Main is skipped
            // and an unfilled exit order ends the run.
            initParam.AtoRetryFlg = false;

            // 数量金額　０チェック
            if ( initParam.InitValue == 0 )
            {
                // A zero InitValue would make a zero amount or a zero money value for both legs.
                txtFileOut(logPath, "初期数量金額が0です");
                Environment.Exit(99);
            }

            // 基準単位or固定単位　不正文字チェック
            if ((initParam.FixBaseCurrOrAmount.ToLower() != OrderBaseCurrOrAmount.BASECURR && initParam.FixBaseCurrOrAmount.ToLower() != OrderBaseCurrOrAmount.AMOUNT) ||
                (initParam.BaseCurrOrAmount.ToLower() != OrderBaseCurrOrAmount.BASECURR && initParam.BaseCurrOrAmount.ToLower() != OrderBaseCurrOrAmount.AMOUNT))
            {
                // Both settings must lowercase to OrderBaseCurrOrAmount.BASECURR or AMOUNT,
                // because the parameter setters treat anything other than AMOUNT as money-based.
                txtFileOut(logPath, "基準単位,固定単位が不正です");
                Environment.Exit(99);
            }

            client = new CoinCheckClient(initParam.ApiKey, initParam.ApiSecret, ProductCode.BTC_JPY, 6);
            lastOrder = new OrderResponse();

            // Restart guard: the file holds the id of the last order placed and is emptied after a
            // cancel. An open order exits with code 1, a failed check exits with 99, and a closed
            // order lets trading start.
            lastOrderId = orderNoFileRead();
            if (lastOrderId != "")
            {
                int retInt = chkOrderClose(lastOrderId);
                if (retInt != 0)
                {
                    if (retInt == 1)
                    {
                        txtFileOut(logPath, "OrderID : " + lastOrderId + " Order Open!!");
                        Console.WriteLine("OrderID : " + lastOrderId + " Order Open!!");
                        Environment.Exit(1);
                    }
                    else if (retInt == 9)
                    {
                        Environment.Exit(99);
                    }

                }
            }

            // runCnt is checked before each cycle, so RunCntMax of 3 runs cycles 1, 2 and 3 and
            // stops when runCnt reaches 4.
            int runCnt = 0;
            while (!allEndFlg)
            {
                runCnt++;
                if (runCnt > initParam.RunCntMax)
                {
                    allEndFlg = true;
                    break;
                }

                cancelEndFlg = false;
                // Entry leg: repeats until the entry order is confirmed filled, re-pricing from a
                // fresh ticker after each cancel.
                while ( !cancelEndFlg )
                {
                    // 前注文　最終価格取得
                    lastPrice = getLastPrice(maeOrderType);
                    // getLastPrice returns 0 when the ticker could not be read, which is treated
                    // as fatal.
                    if (lastPrice == 0 )
                    {
                        txtFileOut(logPath, "Not Get Last Price!!");
                        Console.WriteLine("Not Get Last Price!!");
                        Environment.Exit(1);
                    }

                    // 前注文　発注パラメータセット
                    setMaeOrderParm();
                    // 前注文発注
                    if (orderPost(maeOrderType) != 0)
                    {
                        txtFileOut(logPath, "Order Error!");
                        Console.WriteLine("Order Error!");
                        Environment.Exit(2);
                    }

                    // 前注文　クローズチェック
                    int chkOrderLoopCnt = 0;
                    cancelEndFlg = false;
                    while (!cancelEndFlg)
                    {
                        chkOrderLoopCnt++;
                        // The count is tested before polling, so MaeOrderCloseChkCnt of 5 gives 4
                        // polls; with MaeOrderCloseChkInt of 10 that is about 40 seconds before
                        // the order is cancelled.
                        if (chkOrderLoopCnt >= initParam.MaeOrderCloseChkCnt)
                        {
                            // クローズチェック規定数　回数　を超過したので
                            break;
                        }
                        // chkOrderClose returns 0 when the id is absent from the open orders,
                        // which is taken to mean filled.
                        int chkOrderRslt = chkOrderClose(lastOrderId);
                        if (chkOrderRslt == 0)
                        {
                            txtFileOut(logPath, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "   Order is  Closed ! " + Environment.NewLine);
                            cancelEndFlg = true;    // while (!cancelEndFlg) ループを抜ける
                            break;
                        } else if (chkOrderRslt == 1)
                        {
                            // The interval setting is in seconds.
                            Thread.Sleep(initParam.MaeOrderCloseChkInt * 1000);
                        }else if ( chkOrderRslt == 9 )
                        {
                            ErrMsg = "前注文 chkOrderClose Err! ";
                            Console.WriteLine(ErrMsg);
                            txtFileOut(logPath, ErrMsg);
                            Environment.Exit(99);
                        }
                    }

                    // 前注文のまま　キャンセル処理
                    if (!cancelEndFlg)
                    {
                        // 注文キャンセル、キャンセル結果確認
                        int retInt = orderCancelAndChk(lastOrderId);
                        // A cancel result of 0 repeats the entry leg with a new price, 1 means the
                        // order filled during the cancel, and 9 ends the process.
                        if (retInt != 0)
                        {
                            if (retInt == 1)
                            {
                                // closedになっていたので break;
                                cancelEndFlg = true;
                                break;
                            }
                            else
                            {
                                Environment.Exit(99);
                            }
                        }
                    }

                } // while (!cancelEndFlg) ループの終わり

                // Records that the one allowed re-price of the exit order has been used.
                bool AtoRetry = false;
                cancelEndFlg = false;
                while (!cancelEndFlg)
                {
                    // 後注文　発注パラメータセット
                    setAtoOrderParm();
                    // 後注文発注
                    txtFileOut(logPath, "*---* 後注文 *---*");
                    // Posts the exit order at the price and amount set by setAtoOrderParm.
                    if (orderPost(atoOrderType) != 0)
                    {
                        txtFileOut(logPath, "Order Error!");
                        Console.WriteLine("Order Error!");
                        Environment.Exit(2);
                    }

                    // 後注文　クローズチェック
                    int chkOrderLoopCnt = 0;
                    while (!cancelEndFlg)
                    {
                        chkOrderLoopCnt++;
                        // Same counting as the entry poll: AtoOrderCloseChkCnt of 5 allows 4 polls
                        // before this branch runs.
                        if (chkOrderLoopCnt >= initParam.AtoOrderCloseChkCnt )
                        {
                            // 後注文約定せず　中断判定
                            if (!initParam.AtoRetryFlg || AtoRetry )
                            {
                                // 後注文だめ　
                                allEndFlg = true;
                                // ループ脱出
                                break;
                            }

                            // 後注文約定せず　キャンセル処理
                            {
                                // 注文キャンセル、キャンセル結果確認
                                int retInt = orderCancelAndChk(lastOrderId);
                                // A result of 1 means the exit order filled while being cancelled,
                                // so the cycle counts as complete.
                                if (retInt != 0)
                                {
                                    if (retInt == 1)
                                    {
                                        // closedになっていたので break;
                                        cancelEndFlg = true;
                                        txtFileOut(logPath, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "   Order is  Closed ! " + Environment.NewLine);
                                        break;
                                    }
                                    else
                                    {
                                        Environment.Exit(99);
                                    }
                                }

                                // 最終価格取得
                                orderPrice = getLastPrice(OrderType.NONE);
                                // The re-priced exit order starts from the ticker's last price,
                                // and setAtoOrderParm adds AtoSabun to it on the next pass.
                                if (orderPrice == 0)
                                {
                                    txtFileOut(logPath, "Not Get Last Price(Ato Retry)!!");
                                    Console.WriteLine("Not Get Last Price(Ato Retry)!!");
                                    Environment.Exit(4);
                                }

                                // Leaves the polling loop without setting cancelEndFlg, so the
                                // outer exit loop posts a new order; a second timeout ends the
                                // run.
                                AtoRetry = true;
                                break;

                            }        // 後注文約定せず　キャンセル処理
                        }

                        // A filled exit order sets cancelEndFlg, which ends both exit loops and
                        // lets the next cycle start.
                        int chkOrderRslt = chkOrderClose(lastOrderId);
                        if (chkOrderRslt == 0)
                        {
                            cancelEndFlg = true;            // while (!cancelEndFlg) ループを抜ける, break; 後処理は以下のブロックで実施
                        }
                        else if (chkOrderRslt == 1)
                        {
                            // The interval setting is in seconds; the loop keeps polling until the
                            // count runs out.
                            Thread.Sleep(initParam.AtoOrderCloseChkInt * 1000);     // ０以外なら次ループへ
                        }
                        else if (chkOrderRslt == 9)
                        {
                            // No exit here, so a failed check uses up one poll and the loop
                            // continues toward the count limit.
                            ErrMsg = "後注文 chkOrderClose Err! ";
                            Console.WriteLine(ErrMsg);
                            txtFileOut(logPath, ErrMsg);
                        }
                    }

                    // Propagates the stop out of the exit loop; the outer cycle loop then ends on
                    // its own condition.
                    if (allEndFlg)
                        break;
                }
            }
        }

        /// <summary>
        /// This cancels the order and blocks until the result is known. It returns 0 if the cancel
        /// succeeded. It returns 1 if the cancel failed but the order is no longer open, meaning it
        /// filled in the meantime. It returns 9 on an error, including a failed cancel of an order
        /// that is still open.
        /// </summary>
        static int orderCancelAndChk(string orderId)
        {
            // Starts at 0 and changes only when the cancel fails.
            int retInt = 0;
            string logStr = string.Empty;
            logStr += "======== Order Cancel ==========" + Environment.NewLine;
            logStr += "Order ID : " + orderId + Environment.NewLine;
            int execRet = 0;

            // The async cancel runs to completion before the result is read; any exception inside
            // ends the process with code 4.
            Task.Run(async () =>
            {
                try
                {
                    execRet = await orderCancel(orderId);
                }
                catch (Exception e)
                {
                    txtFileOut(logPath, "AnyError: " + e.Message);
                    Console.WriteLine("AnyError: " + e.Message);
                    Environment.Exit(4);
                }
            }).Wait();

            // execRet is 0 or 9, as returned by orderCancel.
            if (execRet == 0)
            {
                // 注文キャンセルの結果ok
                logStr += "Order Cancel OK ! " + Environment.NewLine;
                txtFileOut(logPath, logStr);
            }
            else if (execRet == 9)
            {
                // キャンセル失敗したので　クローズチェック
                int chkOrderRslt = chkOrderClose(orderId);
                // A failed cancel of an order that is no longer open is treated as a fill rather
                // than an error.
                if (chkOrderRslt == 0)
                {
                    // オーダーがクローズだったので OK　前注文のオーダー
                    logStr += "Order Cancel NG ! Order Closed " + Environment.NewLine;
                    txtFileOut(logPath, logStr);
                    retInt = 1;
                }else
                {
                    // The order is still open (1), or the check failed (9).
                    ErrMsg = (chkOrderRslt == 1) ? "注文キャンセル処理 Err! Order Open " : "注文キャンセル処理 chkOrderClose Err! ";
                    Console.WriteLine(ErrMsg);
                    txtFileOut(logPath, logStr + ErrMsg );
                    retInt = 9;
                }
            }
            else {
                // キャンセル処理エラー
                ErrMsg = "注文キャンセル処理 Err! ";
                Console.WriteLine(ErrMsg);
                txtFileOut(logPath, logStr + ErrMsg );
                retInt = 9;
            }
            return retInt;
        }

        /// <summary>
        /// Returns 0 when DeleteOrder completes without throwing and 9 when it throws, logging the
        /// response or the error either way.
        /// </summary>
        static async Task<int> orderCancel(string delOrderId)
        {
            int retInt;
            string logStr = string.Empty;

            try
            {
                var res = await client.DeleteOrder(delOrderId);
                Console.WriteLine(string.Format("Success: {0}\n", res.success));
                Console.WriteLine(string.Format("Id: {0}\n", res.orderId));
                logStr = Environment.NewLine +
                         "========================================" + Environment.NewLine +
                         "my orders (for cancel)" + Environment.NewLine +
                         "========================================" + Environment.NewLine +
                         string.Format("Success: {0}\n", res.success) +
                         string.Format("Id: {0}\n", res.orderId);
                // After a successful cancel, no order is outstanding, so the stored id is cleared
                // and a restart will not block on it.
                orderNoFileOut(string.Empty);
                retInt = 0;
            }
            catch (Exception e)
            {
                logStr = "DeleteOpneOrder Error!! :" + e.Message;
                retInt = 9;
            }

            txtFileOut(logPath, logStr);
            return retInt;
        }


        // Send an order
        static int orderPost(OrderType ordertype)
        {
            // Stays 0 unless SendOrder throws or leaves lastOrderId empty.
            int retInt = 0;
            // Cleared first so a stale id from an earlier order cannot make a failed post look
            // successful.
            lastOrderId = "";
            // Sends the order using the shared orderPrice and orderAmount fields set by the
            // parameter setters.
            Task.Run(async () =>
            {
                try
                {
                    await SendOrder(ordertype, orderPrice, orderAmount);
                }
                catch (Exception e)
                {
                    txtFileOut(logPath, "orderPost AnyError: " + e.Message);
                    Console.WriteLine("orderPost AnyError: " + e.Message);
                    retInt = 9;
                }           
            }).Wait();

            // This check catches failures that SendOrder logged and swallowed itself, which
            // the catch block never sees.
            if (lastOrderId == "")
            {
                txtFileOut(logPath, "Buy Order Failed");
                Console.WriteLine("Buy Order Failed");
                retInt = 9;
            }
            return retInt;
        }


        /// <summary>
        /// Places a limit order of the given type at the given price and amount.
        /// </summary>
        /// <returns>Task.</returns>
        static async Task SendOrder(OrderType orderType, decimal price, decimal amount)
        {
            // Errors are logged here and not rethrown, so the caller detects failure only through
            // lastOrderId staying empty.
            try
            {
                OrderResponse o;
                if (orderType == OrderType.buy)
                {
                    // Every type other than buy, including NONE, goes to client.Sell.
                    o = await client.Buy(price, amount);
                } else
                {
                    o = await client.Sell(price, amount);
                }

                Console.WriteLine(o);
                txtFileOut(logPath, o.ToString() + Environment.NewLine);
                // These three writes are what the rest of the program relies on: the id for
                // polling and cancelling, the file for restart recovery, and the rate as the base
                // of the exit price.
                lastOrderId = o.id;
                orderNoFileOut(string.Empty);
                orderNoFileOut(o.id.ToString());
                orderPrice = o.rate;

            }
            catch (Exception e)
            {
                txtFileOut(logPath, "SendSomeOrders Error: " + e.Message);
                Console.WriteLine("SendSomeOrders Error: " + e.Message);
            }
        }


        // 前注文発注パラメータセット
        private static void setMaeOrderParm()
        {
            // Example: a last price of 3,000,000 with MaeSabun of -1000 gives an entry price of
            // 2,999,000.
            orderPrice = lastPrice + initParam.MaeSabun;
            if (initParam.BaseCurrOrAmount.ToLower() == OrderBaseCurrOrAmount.AMOUNT)
            {
                // 数量基準で　発注
                orderAmount = initParam.InitValue;
            }
            else
            {
                // 金額基準で　発注　数量は算出
                orderAmount = (decimal)ToRoundDown((double)(initParam.InitValue / orderPrice), 4);
            }
            // Example: price 3,000,000 and InitValue 10000 give an amount of 0.003333, truncated
            // to 0.0033, so totalMoney is 9900.
            totalMoney = orderPrice * orderAmount;
        }

        // 後注文発注パラメータセット
        private static void setAtoOrderParm()
        {
            // The exit price builds on orderPrice, which SendOrder overwrote with the rate
            // the exchange reported for the entry order, or which the retry path set to the
            // ticker's last price. Every retry adds AtoSabun again to that fresh price, not to the
            // entry price.
            orderPrice = orderPrice + initParam.AtoSabun;
            // With a fixed amount, orderAmount keeps the value from the entry leg or the previous
            // exit attempt.
            if (initParam.FixBaseCurrOrAmount.ToLower() == OrderBaseCurrOrAmount.AMOUNT)
            {
                // 数量固定
                // 計算無し

            }
            else
            {
                // 金額固定
                orderAmount = (decimal)ToRoundDown((double)(totalMoney / orderPrice), 4);
            }
        }

        /// <summary>
        /// A buy is priced from the Ask, a sell from the Bid, and NONE from the last trade; 0 is
        /// returned if reading the ticker throws.
        /// </summary>
        private static decimal getLastPrice(OrderType ordertype)
        {
            decimal lastPrice = 0;
            Ticker ticker = getTicker();
            try
            {
                if (ordertype == OrderType.buy)
                {
                    lastPrice = ticker.Ask;
                }
                else if (ordertype == OrderType.sell)
                {
                    lastPrice = ticker.Bid;
                }
                else
                {
                    lastPrice = ticker.Last;

                }

            }
            catch
            {

            }
            return lastPrice;
        }

        /// <summary>
        /// On failure the error is logged and a freshly constructed Ticker is returned instead of
        /// throwing.
        /// </summary>
        private static Ticker getTicker()
        {
            Ticker ticker = new Ticker();
            Task.Run(async () =>
            {
                try
                {
                    ticker = await _getTicker();
                }
                catch ( Exception e )
                {
                    txtFileOut(logPath, "getTicker AnyError: " + e.Message);
                    Console.WriteLine("getTicker AnyError: " + e.Message);
                }
            }).Wait();

            return ticker;
        }
        /// <summary>
        /// Fetches the ticker, logs the main fields to the file and console, and returns it to
        /// getTicker.
        /// </summary>
        private static async Task<Ticker> _getTicker()
        {
            var ticker = await client.GetTicker();
            string logStr = "========================================" + Environment.NewLine +
                         "Ticker" + Environment.NewLine +
                         "========================================" + Environment.NewLine +
                         "取得したTicker\n" +
                         string.Format("Last: {0}\nBid: {1}\nAsk: {2}", ticker.Last, ticker.Bid, ticker.Ask) +
                         string.Format("\nHigh: {0}\nLow: {1}\nVolume: {2}", ticker.High, ticker.Low, ticker.Volume) +
                         string.Format("\nTimeStamp: {0}", ticker.TimeStamp) + Environment.NewLine;
            txtFileOut(logPath, logStr);
            Console.WriteLine(logStr);
            return ticker;
        }

        // 注文クローズのチェック
        // 戻り値　　0  : in orders に当該注文なし
        //           1  : in orders に当該注文あり
        //           9  : Sys Err
        private static int chkOrderClose(string orderId)
        {
            // A successful poll that finds no matching id leaves this at 0, so any id not listed
            // as open counts as closed.
            int retInt = 0;

            Task.Run(async () =>
            {
                try
                {
                    orders = await client.GetMyOpenOrders();
                    // The success flag is compared as the string "true"; any other value is
                    // reported as 9.
                    rslt = orders.success;
                    if (rslt == "true")
                    {
                        orderCnt = orders.orders.Count;
                        if (orderCnt == 0)
                        {
                            pendingAmount = 0;
                            retInt = 0;     // in orders  に当注文は　なし
                            return;
                            // オープン注文なし  in orders  に当注文は　なし
                        }
                        else
                        {
                            // pendingAmount is reset and only set again if the order is found.
                            pendingAmount = 0;
                            retInt = 0;     // in orders  に当注文は　なし
                            txtFileOut(logPath, "---------------- Open Orders ----------------" + Environment.NewLine);

                            foreach (var order in orders.orders)
                            {
                                // Every open order is logged, including those that are not the one
                                // being checked.
                                txtFileOut(logPath, JsonConvert.SerializeObject(order, Formatting.Indented) + Environment.NewLine);
                                Console.WriteLine(JsonConvert.SerializeObject(order, Formatting.Indented));
                                if (order.id == orderId)
                                {
                                    pendingAmount = order.pending_amount;
                                    retInt = 1;     // in orders  に当該注文  あり
                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        txtFileOut(logPath, "chkOrderClose Resurt False ");
                        Console.WriteLine("chkOrderClose Resurt False ");
                        retInt = 9;
                        return;
                    }
                }
                catch (Exception e)
                {
                    txtFileOut(logPath, "chkOrderClose AnyError: " + e.Message);
                    Console.WriteLine("chkOrderClose AnyError: " + e.Message);
                    retInt = 9;
                }
            }).Wait();

            return retInt;
        }

        //テキストファイル出力
        public static int txtFileOut(string filePath, string str)
        {

            try
            {
                Encoding enc = Encoding.GetEncoding("Shift_JIS");

                File.AppendAllText(filePath, str + "\n", enc);
            }
            catch
            {
            }
            return 0;
        }
        //小数点切り捨て
        public static double ToRoundDown(double dValue, int iDigits)
        {
            // Truncates toward zero at iDigits decimals: 0.0033333 with 4 digits becomes 0.0033,
            // and -0.00337 becomes -0.0033.
            double dCoef = System.Math.Pow(10, iDigits);

            return dValue > 0 ? System.Math.Floor(dValue * dCoef) / dCoef :
                                System.Math.Ceiling(dValue * dCoef) / dCoef;
        }


        //テキストファイル出力
        public static int orderNoFileOut(string orderNo)
        {

            try
            {
                Encoding enc = Encoding.GetEncoding("Shift_JIS");

                File.WriteAllText(orderNoFileName, orderNo, enc);
            }
            catch (Exception e)
            {
                txtFileOut(logPath, "orderNoFileOut Error: " + e.Message);
                return 9;
            }
            return 0;
        }

        //注文番号ファイル読み込み
        public static string orderNoFileRead()
        {
            string retStr = "";
            try
            {
                //  今回読み込んだ Orderより必ず read するため、常に最新情報で読み込み可能
                StreamReader sr = new StreamReader(orderNoFileName, Encoding.GetEncoding("shift_jis"));
                retStr = sr.ReadToEnd();
                sr.Close();
            }
            catch
            {
                retStr = "";
            }
            return retStr;
        }

        //初期パラメータファイル読み込み
        private static bool readInitParams()
        {
            string jsStr = "";
            initParam = new InitParam();
            try
            {
                StreamReader sr = new StreamReader(initParamsPath, Encoding.GetEncoding("shift_jis"));
                jsStr = sr.ReadToEnd();
                sr.Close();
                initParam = JsonConvert.DeserializeObject<InitParam>(jsStr);

            }
            catch
            {
                return false;
            }

            return true;
        }

    }
}
