// 支付服务端的替身（stand-in）。生产环境中的支付服务端为请求签名并转发给支付宝，这里没有，
// 所以这个小程序在 127.0.0.1 上以 HttpListener 应答 AliV2CR 的四个接口：交易按 out_trade_no 保存在内存中，
// 每个应答都由请求和已有交易算出。/buyer/pay 和 /buyer/close 只属于替身，模拟顾客在手机上付款或放弃。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AliV2CR.Stubs
{
    public class PayServer
    {
        class Trade
        {
            public string trade_no, out_trade_no, status = "WAIT_BUYER_PAY", pay_date;
            public decimal total, refunded;
        }

        readonly Dictionary<string, Trade> _trades = new Dictionary<string, Trade>();
        readonly HttpListener _listener = new HttpListener();
        int _seq;

        public PayServer(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        static void Main(string[] args)
        {
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AliV2CR.ini");
            string port = args.Length > 0 ? args[0]
                : File.ReadAllLines(ini).Select(l => l.Split('=')).First(kv => kv[0].Trim() == "serverPort")[1].Trim();
            new PayServer(int.Parse(port)).Start();
            Console.WriteLine("PayServer 替身在 http://127.0.0.1:" + port + "/ 监听，回车退出");
            Console.ReadLine();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; //已停止
                }
                string body;
                using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    body = sr.ReadToEnd();
                }
                JObject answer = Answer(ctx.Request.Url.AbsolutePath, JObject.Parse(body));
                string text = answer == null ? "" : answer.ToString(Formatting.None);
                Console.WriteLine(ctx.Request.Url.AbsolutePath + " " + body + " -> " + text);
                if (answer == null)
                {
                    ctx.Response.StatusCode = 404;
                }
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.Close(Encoding.UTF8.GetBytes(text), false);
            }
        }

        JObject Answer(string path, JObject req)
        {
            string no = (string)req["out_trade_no"];
            Trade t;
            _trades.TryGetValue(no ?? "", out t);
            decimal amt; //无效金额为0
            decimal.TryParse((string)req["total_amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out amt);
            switch (path)
            {
                case "/PayServer/AlipayV2pay":
                    JObject pay = Refused(no, amt, t, (string)req["auth_code"]);
                    if (pay == null)
                    {
                        t = NewTrade(no, amt);
                        // Here the amount alone decides: up to 1000 is paid at once, and above it
                        // the stub answers 10003 and waits for /buyer/pay, whereas Alipay answers
                        // 10003 when the buyer still has to confirm the payment.
                        if (amt <= 1000m)
                        {
                            Paid(t);
                        }
                        pay = Detail(t);
                        if (amt > 1000m)
                        {
                            pay["code"] = "10003";
                            pay["msg"] = "order success pay inprocess";
                        }
                    }
                    pay = Wrap("alipay_trade_pay_response", pay);
                    pay["CheckSignSuccess"] = true;
                    return pay;
                case "/PayServer/AlipayV2precreate":
                    JObject pre = Refused(no, amt, t, "qr");
                    if (pre == null)
                    {
                        t = NewTrade(no, amt);
                        pre = Detail(t);
                        // A made-up text, not the payment link Alipay returns, so it can be drawn
                        // into a QR image but not scanned to pay.
                        pre["qr_code"] = "STUBQR/" + t.trade_no + "/" + Money(t.total);
                    }
                    return Wrap("alipay_trade_precreate_response", pre);
                case "/PayServer/AlipayV2query":
                    return Wrap("alipay_trade_query_response", t == null ? NotExist() : Detail(t));
                case "/PayServer/AlipayV2refund":
                    return Wrap("alipay_trade_refund_response", Refund(t, amt));
                case "/buyer/pay":
                case "/buyer/close":
                    if (t == null || t.status != "WAIT_BUYER_PAY")
                    {
                        return Wrap("buyer_response", t == null ? NotExist() : Failed("ACQ.TRADE_STATUS_ERROR", "交易状态不合法"));
                    }
                    if (path == "/buyer/pay")
                    {
                        Paid(t);
                    }
                    else
                    {
                        t.status = "TRADE_CLOSED";
                    }
                    return Wrap("buyer_response", Detail(t));
            }
            return null;
        }

        /// <summary>
        /// 新交易的拒绝理由：缺参数或商户单号已用过；可以创建时返回null
        /// </summary>
        static JObject Refused(string no, decimal amt, Trade t, string auth_code)
        {
            if (string.IsNullOrEmpty(no) || string.IsNullOrEmpty(auth_code) || amt <= 0)
            {
                return Failed("ACQ.INVALID_PARAMETER", "参数无效");
            }
            if (t != null)
            {
                return t.status == "TRADE_SUCCESS" ? Failed("ACQ.TRADE_HAS_SUCCESS", "交易已被支付") : Failed("ACQ.TRADE_STATUS_ERROR", "交易状态不合法");
            }
            return null;
        }

        Trade NewTrade(string no, decimal amt)
        {
            Trade t = new Trade { out_trade_no = no, total = amt, trade_no = DateTime.Now.ToString("yyyyMMddHHmmss") + (++_seq).ToString("D6") };
            _trades[no] = t;
            return t;
        }

        static void Paid(Trade t)
        {
            t.status = "TRADE_SUCCESS";
            t.pay_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        static JObject Refund(Trade t, decimal amt)
        {
            if (t == null)
            {
                return NotExist();
            }
            if (t.status != "TRADE_SUCCESS")
            {
                return Failed("ACQ.TRADE_STATUS_ERROR", "交易状态不合法");
            }
            if (amt > t.total - t.refunded)
            {
                return Failed("ACQ.REFUND_AMT_NOT_EQUAL_TOTAL", "退款金额超限");
            }
            t.refunded += amt;
            if (t.refunded == t.total)
            {
                t.status = "TRADE_CLOSED";
            }
            JObject r = Detail(t);
            r["refund_fee"] = Money(t.refunded);
            return r;
        }

        /// <summary>
        /// 交易的当前状态：付款后才有实收金额和付款时间
        /// </summary>
        static JObject Detail(Trade t)
        {
            JObject r = new JObject { ["code"] = "10000", ["msg"] = "Success", ["trade_no"] = t.trade_no, ["out_trade_no"] = t.out_trade_no, ["trade_status"] = t.status, ["total_amount"] = Money(t.total) };
            if (t.pay_date != null)
            {
                r["receipt_amount"] = Money(t.total);
                r["buyer_pay_amount"] = Money(t.total);
                r["gmt_payment"] = t.pay_date;
                r["send_pay_date"] = t.pay_date;
            }
            return r;
        }

        static JObject NotExist()
        {
            return Failed("ACQ.TRADE_NOT_EXIST", "交易不存在");
        }

        static JObject Failed(string sub_code, string sub_msg)
        {
            return new JObject { ["code"] = "40004", ["msg"] = "Business Failed", ["sub_code"] = sub_code, ["sub_msg"] = sub_msg };
        }

        static JObject Wrap(string name, JObject response)
        {
            return new JObject { [name] = response };
        }

        static string Money(decimal amt)
        {
            return amt.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
