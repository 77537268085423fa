/*
 * Holds the bot's start-up settings, one settable property per InitParam.json key, and the two
 * lowercase words that say whether an order is sized as a quantity or as a sum of money.
 */
namespace BotCC
{
    // 初期パラメータ (InitParam.json)
    class InitParam
    {
        public string ApiKey { get; set; }
        public string ApiSecret { get; set; }
        public string LastCloseOrderFilePath { get; set; }
        public string OrderNoFileName { get; set; }
        public string TradeLogFld { get; set; }
        public string MaeOrderType { get; set; }
        public string BaseCurrOrAmount { get; set; }
        public string FixBaseCurrOrAmount { get; set; }
        /// <summary>
        /// This is read as yen when BaseCurrOrAmount is "basecurr" (100000 at 1001000 gives 0.0999)
        /// and as a quantity when it is "amount"; the tests expect 0 to stop start-up.
        /// </summary>
        public decimal InitValue { get; set; }
        public decimal MaeSabun { get; set; }
        public decimal AtoSabun { get; set; }
        public int RunCntMax { get; set; }
        public int MaeOrderCloseChkCnt { get; set; }
        // 秒
        public int MaeOrderCloseChkInt { get; set; }
        public int AtoOrderCloseChkCnt { get; set; }
        // 秒
        public int AtoOrderCloseChkInt { get; set; }
        public bool AtoRetryFlg { get; set; }
    }

    // 基準単位 / 固定単位
    static class OrderBaseCurrOrAmount
    {
        // 数量基準
        public const string AMOUNT = "amount";
        // 金額基準
        public const string BASECURR = "basecurr";
    }
}
