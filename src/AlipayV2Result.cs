/*
 * Shapes of the JSON answers from the pay server. Each result class wraps one response object
 * under a property named after its JSON key, and every response subclass adds its own fields to
 * the shared code and message fields. Property names must equal those keys, such as
 * alipay_trade_pay_response in the stub's answers, for the JSON to map onto them.
 */
namespace AliV2CR
{
    /// <summary>
    /// 支付服务端返回的结果
    /// </summary>
    public class AlipayV2PayResult
    {
        public alipay_trade_pay_response alipay_trade_pay_response { get; set; }
        /// <summary>
        /// The stub sets this flag beside the wrapped pay response, at the outer level, not inside
        /// it.
        /// </summary>
        public bool CheckSignSuccess { get; set; }
    }

    public class AlipayV2QueryResult
    {
        public alipay_trade_query_response alipay_trade_query_response { get; set; }
    }

    public class AlipayV2RefundResult
    {
        public alipay_trade_refund_response alipay_trade_refund_response { get; set; }
    }

    public class AlipayV2PrecreateResult
    {
        public alipay_trade_precreate_response alipay_trade_precreate_response { get; set; }
    }

    /// <summary>
    /// 各接口返回共有的结果码
    /// </summary>
    public class alipay_response
    {
        /// <summary>
        /// The stub answers "10000" on success and "40004" on a business failure with sub_code and
        /// sub_msg filled; its pay call can also give "10003" while the buyer still has to pay.
        /// </summary>
        public string code { get; set; }
        public string msg { get; set; }
        public string sub_code { get; set; }
        public string sub_msg { get; set; }
    }

    public class alipay_trade_refund_response : alipay_response
    {
    }

    public class alipay_trade_precreate_response : alipay_response
    {
        public string trade_no { get; set; }
        public string qr_code { get; set; }
    }

    public class alipay_trade_query_response : alipay_response
    {
        public string trade_no { get; set; }
        public string out_trade_no { get; set; }
        public string trade_status { get; set; }
        public string send_pay_date { get; set; }
        public decimal receipt_amount { get; set; }
        public decimal buyer_pay_amount { get; set; }
        public decimal total_amount { get; set; }
    }

    public class alipay_trade_pay_response : alipay_response
    {
        public string trade_no { get; set; }
        public string out_trade_no { get; set; }
        public string gmt_payment { get; set; }
        public decimal receipt_amount { get; set; }
        public decimal buyer_pay_amount { get; set; }
        public decimal total_amount { get; set; }
    }
}
