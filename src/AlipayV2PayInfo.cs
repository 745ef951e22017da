/*
 * Holds the trade data sent to the pay server, the trade states reported on exit, and the trade
 * types whose names are the first command-line argument.
 */
namespace AliV2CR
{
    /// <summary>
    /// 发送给支付服务端的交易信息
    /// </summary>
    public class AlipayV2PayInfo
    {
        public string server_ip { get; set; }
        public string out_trade_no { get; set; }
        public string flow_no { get; set; }
        /// <summary>
        /// Amount text exactly as typed on the command line; Program leaves it null for payquery.
        /// </summary>
        public string total_amount { get; set; }
        public string auth_code { get; set; }
        public string goods_detail { get; set; }
    }

    public enum alipayv2_trade_state
    {
        WAIT_BUYER_PAY,
        TRADE_SUCCESS,
        TRADE_CLOSED,
        TRADE_FINISHED
    }

    public enum MyTradeType
    {
        trans,
        refund,
        precreate,
        payquery
    }
}
