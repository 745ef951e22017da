/*
 * Runs one payment operation in the background behind a countdown window: creating a trade,
 * refunding, creating a QR-code trade, or polling trade status, as chosen by the MyTradeType
 * passed to the constructor. Load starts the matching BackgroundWorker. Each DoWork posts the
 * serialized request over HTTP to the pay server and leaves the raw reply in a field, and the
 * matching RunWorkerCompleted handler parses it on the UI thread, copies results into FrmMain's
 * static fields, sets trade_status and LabelReturnMsg, and closes the form. A create whose outcome
 * is pending or uncertain switches _TradeType to payquery and starts bwQuery. bwQuery then re-runs
 * itself until QueryRstProc reports a final state or the cashier stops or exits through the cancel
 * button.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace AliV2CR
{
    public partial class FrmWaitWx : Form
    {


        /// <summary>
        /// The request shared by every worker. QueryCore and the refund worker set some of its
        /// fields to null on this same object, so those changes carry over to any later request
        /// built from it.
        /// </summary>
        private AlipayV2PayInfo _copypay = null;

        /// <summary>
        /// The outcome read after the form closes. It stays WAIT_BUYER_PAY unless a completion
        /// handler or QueryRstProc sets another state. For refund and precreate, TRADE_SUCCESS only
        /// means that request succeeded.
        /// </summary>
        public alipayv2_trade_state trade_status 
        {
            get
            {
                return _trade_status;
            }
        }
        private alipayv2_trade_state _trade_status = alipayv2_trade_state.WAIT_BUYER_PAY;
        /// <summary>
        /// trade_status为返回结果。LabelReturnMsg为Label返回的信息。
        /// </summary>
        public string LabelReturnMsg { get; set; }
        DateTime dtiStart = DateTime.Now;
        /// <summary>
        /// Load reads QueryThenCloseWin, so it must be set before the form is shown. When set, the
        /// query pass skips its 5-second wait and the form closes after one unsuccessful query
        /// instead of looping.
        /// </summary>
        public bool ManualCancel { get; set; }
        public bool QueryThenCloseWin { get; set; }
        bool IsProc;
        /// <summary>
        /// Selects which worker Load starts and whether the timer shows the query count. It is
        /// switched to payquery at runtime when a create turns into polling.
        /// </summary>
        public MyTradeType _TradeType;
        /// <summary>
        /// Raw reply from CreateTrans. It is written on the worker thread and read only in
        /// bwTrans_RunWorkerCompleted, after the worker has finished.
        /// </summary>
        private string strRst;
        /// <summary>
        /// Incremented at the start of every query pass on the worker thread, and shown by
        /// DisplayLblMsg on each timer tick.
        /// </summary>
        private int queryCount;
        /// <summary>
        /// Hands the query result from bwQuery_DoWork to its completion handler. If QueryCore
        /// throws, it keeps the previous value, so the handler only uses it when e.Error is null.
        /// </summary>
        private AlipayV2QueryResult _queryretinfo;
        /// <summary>
        /// Set by the second cancel click. The next unsuccessful query pass then calls
        /// FrmMain.EnvExit instead of queuing another pass.
        /// </summary>
        private bool _exit = false;
        /// <summary>
        /// Number of OK presses that found no successful payment, shown in the loading label.
        /// </summary>
        private int _btnClick = 0;
        /// <summary>
        /// Set by the first cancel click. The next unsuccessful query pass then ends the loop
        /// without closing the form. Nothing shown resets it, so later queries come only from
        /// btnOK_Click.
        /// </summary>
        private bool _stopQueryBw = false;
        
        #region 变量
        string _preMsg = "顾客需要在手机上输入密码（或因余额不足，需要绑定新银行卡或选择蚂蚁花呗\r\n来支付），请提醒顾客。\r\n绑定或开通耗时较长，请耐心等待！正在查询交易";
        /// <summary>
        /// Starting value of the countdown. Subtracting countDown from it gives the seconds
        /// elapsed, which timer1_Tick uses to enable cancel.
        /// </summary>
        int _flagCountDown = 120;
        /// <summary>
        /// Lowered once per second by timer1_Tick and held at 0 once it gets there.
        /// </summary>
        int countDown = 120;  //倒计时秒数。
        string _queryingDetMsg = "";
        string _strRefund = "";
        string _strPrecreate = "";
        #endregion


        /// <summary>
        /// Stores the request and the mode and shows the starting countdown. No worker starts until
        /// Load, so properties set between construction and showing still take effect.
        /// </summary>
        public FrmWaitWx(AlipayV2PayInfo copypay,MyTradeType tradeType)
        {
            InitializeComponent();

            this._copypay = copypay;
            _TradeType = tradeType;
            lblTick.Text = countDown.ToString();
            // Detailed polling hint. Load shows it in payquery mode, and
            // bwTrans_RunWorkerCompleted shows it when a create switches to polling.
            _queryingDetMsg = "顾客正在支付中，可能在进行如下操作，请耐心等待！\r\n1、输入密码\r\n2、绑定新银行卡\r\n3、选择开通蚂蚁花呗\r\n4、...\r\n请与顾客确认支付结果！";
        }

        #region FrmWaitWx load

        /// <summary>
        /// Adjusts the layout, sets labels and button visibility for the mode, starts the
        /// countdown, and then starts exactly one worker that matches _TradeType.
        /// </summary>
        private void FrmWaitWx_Load(object sender, EventArgs e)
        {
            // When WindowMax is "1", the form is maximized and the fixed-size panel is centred by
            // hand.
            if (!string.IsNullOrEmpty(GParam.WindowMax)&&GParam.WindowMax=="1")
            {
                this.WindowState = FormWindowState.Maximized;

                int left, top;

                // Half the width difference, rounded through "F0" formatting. For example, a form
                // width of 1024 and a panel width of 460 give left = 282.
                left = int.Parse(((decimal)(this.Width - pnlMain.Width) / 2).ToString("F0"));
                top = int.Parse(((decimal)(this.Height - pnlMain.Height) / 2).ToString("F0"));

                //以客户端大小为比较，拿到客户端中间位置
                pnlMain.Location = new Point(left, top);
            }

            if (_TradeType == MyTradeType.trans)
            {
                lblLoading.Text = "正在创建交易，请稍等";
            }

            if (_TradeType == MyTradeType.refund)
            {
                lblLoading.Text = "正在退款，请稍等";
                // Refund and precreate hide the cancel button. The countdown still enables it
                // after 30 seconds, but it stays invisible.
                this.btnExit.Visible = false;
            }

            if (_TradeType == MyTradeType.precreate)
            {
                lblLoading.Text = "正在创建二维码交易，请稍等";
                this.btnExit.Visible = false;
            }

            if (_TradeType == MyTradeType.payquery)
            {
                lblMsg.Text = this._queryingDetMsg;
                lblMsg.Visible = true;

                // The single-query variant replaces the detailed hint with a short status line and
                // hides cancel.
                if (QueryThenCloseWin)
                {
                    lblMsg.Text = "正在查询交易状态！";
                    lblLoading.Text = "正在查询交易状态！";
                    this.btnExit.Visible = false;
                }
            }
            
            // The countdown starts before the worker, so the 30-second cancel delay counts from
            // the moment the form loads.
            this.timer1.Enabled = true;

            // Each branch returns, so only one worker is ever started from Load.
            if (_TradeType == MyTradeType.trans)
            {
                this.bwTrans.RunWorkerAsync();
                return;
            }
            if(_TradeType==MyTradeType.refund)
            {
                this.bwRefund.RunWorkerAsync();
                return;
            }

            if (_TradeType == MyTradeType.precreate)
            {
                this.bwPrecreate.RunWorkerAsync();
                return;
            }

            if (_TradeType == MyTradeType.payquery)
            {
                this.bwQuery.RunWorkerAsync();
            }
        }

        /// <summary>
        /// 取消支付定时器
        /// </summary>
        public void timer1_Tick(object sender, EventArgs e)
        {
            // Called once per second by timer1 (Interval 1000). It also reveals the red warning
            // together with the cancel button.
            countDown--;

            if (countDown <= 0)
            {
                countDown = 0;
            }

            // Guards label updates against a tick that arrives after the form has been disposed.
            if (!this.IsDisposed)
            {
                DisplayLblMsg();
            }

            // On the 30th tick, 120 − 90 = 30 enables cancel. The Enabled check stops focus and
            // the warning from being reapplied on every later tick.
            if (Math.Abs(this._flagCountDown) - Math.Abs(countDown) >= 30 && !btnExit.Enabled)
            {
                this.btnExit.Enabled = true; //30秒后没有取消，启用；
                btnExit.Focus();
                lblRedWarning.Visible = true;
            }

        }


        private void DisplayLblMsg()
        {
            // In payquery mode lblLoading is rewritten on every tick, which replaces any text set
            // elsewhere, including the OK-button failure count.
            lblTick.Text = this.countDown.ToString();

            if (_TradeType == MyTradeType.payquery)
            {
                lblLoading.Text = "正在查询交易状态(" + queryCount.ToString() + "次)";
                lblLoading.Visible = true;
            }
        } 
        #endregion

/// <summary>
        /// 禁止alt F4和ecs
        /// </summary>
        #region FrmWait_KeyDown
        private void FrmWait_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview is on, so the form sees Esc and Alt+F4 before its child controls and
            // marks both as handled.
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
            }

            if (e.Alt && e.KeyCode == Keys.F4)
            {
                e.Handled = true;
            }
        } 
        #endregion

        /// <summary>
        /// 查询交易
        /// </summary>
        #region public QueryCore
        public AlipayV2QueryResult QueryCore()
        {
            // Runs synchronously: on the worker thread from bwQuery, and on the UI thread from
            // btnOK_Click. It clears goods_detail and auth_code on the shared request, and Ignore
            // also leaves out zero and false values. HTTP and JSON exceptions are not caught here;
            // they reach the caller.
            _copypay.goods_detail = null;
            _copypay.auth_code = null;
            var pSetting = new JsonSerializerSettings();
            pSetting.DefaultValueHandling = DefaultValueHandling.Ignore; //null不序列化传输！

            string strParam = Newtonsoft.Json.JsonConvert.SerializeObject(this._copypay, pSetting);
            string server_ip = FrmMain.payinfo.server_ip;

            //2017-05-16 14:24:55 查询交易开始
            GLog.WLog("查询交易开始");
            DateTime t1 = DateTime.Now;
            // The query endpoint is built from FrmMain's server address and GParam's port on each
            // call.
            string qpayserver = "http://" + server_ip + ":" + GParam.serverPort + "/PayServer/AlipayV2query";
            string queryRst = MU.HttpReq(qpayserver, strParam);
            DateTime t2 = DateTime.Now;
            double dcost = (t2 - t1).TotalSeconds;
            string sCost = " 耗时：" + dcost.ToString("N2") + "秒";
            //2017-05-16 14:24:56 查询交易结束：耗时：0.99秒。
            GLog.WLog("查询交易结束：" + sCost + " 。" + queryRst);
            // Calls taking 6 seconds or longer only get an extra log line; the result is handled
            // the same way.
            if (dcost >= 6)
            {
                GLog.WLog("通讯耗时超过6秒" + sCost);
            }
            // The result may be null or have no response object. QueryRstProc treats both as "no
            // result" and returns false.
            AlipayV2QueryResult retinfo = Newtonsoft.Json.JsonConvert.DeserializeObject<AlipayV2QueryResult>(queryRst);
            return retinfo;
        } 
        #endregion
        /// <summary>
        /// 生成交易开始
        /// </summary>
        #region bwTrans_DoWork
        private void bwTrans_DoWork(object sender, DoWorkEventArgs e)
        {
            // Writes the pending-order record before the create call. Success and definite-failure
            // paths later remove it through DelLast. Paths that switch to polling leave it in
            // place until QueryRstProc settles the trade.
            WriteLastQueryOrderIni("");
            // The return value is discarded; the completion handler reads the reply from strRst.
            CreateTrans();
        } 
        #endregion
     
        /// <summary>
        /// 生成交易结束
        /// </summary>
        #region bwTrans_RunWorkerCompleted

        private void bwTrans_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            #region bwTrans_RunWorkerCompleted

            // An exception from CreateTrans or from writing the ini file arrives here on the UI
            // thread.
            if (e.Error != null)
            {
                Exception ex = e.Error;
                string exstr = string.Format("异常类型：{0}\r\n异常消息：{1}\r\n异常信息：{2}\r\n", ex.GetType().Name, ex.Message, ex.StackTrace);
                if (ex.InnerException != null)
                {
                    exstr += string.Format("InnerException异常类型：{0}\r\n异常消息：{1}\r\n异常信息：{2}\r\n", ex.InnerException.GetType().Name, ex.InnerException.Message, ex.InnerException.StackTrace);
                }
                GLog.WLog("付款时异常：" + exstr);
                if (ex is System.Net.WebException)
                {
                    System.Net.WebException werx = (System.Net.WebException)ex;
                    GLog.WLog("付款时Web异常：" + werx.Message);                    
                    GLog.WLog("付款时Web异常,Status：" + werx.Status.ToString());
                    // For any WebException other than connect or name-resolution failure, the
                    // request may have reached the server, so the trade is polled rather than
                    // reported as failed. In the two excluded cases the server was never reached,
                    // so the record is removed and the form closes as a failure.
                    if (werx.Status != System.Net.WebExceptionStatus.ConnectFailure
                        && werx.Status != System.Net.WebExceptionStatus.NameResolutionFailure
                        )
                    {
                        GLog.WLog("准备异常处理");
                        PayExpProc();
                    }
                    else
                    {
                        DelLast();
                        this.LabelReturnMsg = "支付失败：无法连接服务器，请检查网络连接！";
                        GLog.WLog("bwTrans_RunWorkerCompleted:" + LabelReturnMsg);
                        this.Close();
                    }
                }
                else
                {
                    // Exceptions that are not WebExceptions are treated as a definite failure.
                    DelLast();
                    this.LabelReturnMsg = "支付失败" + ex.Message;
                    GLog.WLog("bwTrans_RunWorkerCompleted:" + LabelReturnMsg);
                    this.Close();
                }

                return;
            }

            AlipayV2PayResult pyrst = null;
            try
            {
                // An unparsable reply could still belong to a trade that was created, so the catch
                // below switches to polling. The LabelReturnMsg it sets there can be overwritten
                // by the query loop.
                pyrst = Newtonsoft.Json.JsonConvert.DeserializeObject<AlipayV2PayResult>(this.strRst);
            }
            catch (Exception jsonex)
            {
                string rerr = "支付失败:无法接收服务器消息。" + jsonex.Message;
                if (!string.IsNullOrEmpty(strRst)) rerr += "RST:" + strRst;
                this.LabelReturnMsg = rerr;
                GLog.WLog("bwTrans_RunWorkerCompleted:" + LabelReturnMsg);
                GLog.WLog(rerr);
                PayExpProc();
                return;
            }
            if (pyrst != null && pyrst.alipay_trade_pay_response != null)
            {
                alipay_trade_pay_response pr = pyrst.alipay_trade_pay_response;
                // "10000" is the only success code. The pending record is deleted, and a failed
                // signature check only produces a warning without changing the outcome.
                if (!string.IsNullOrEmpty(pr.code) && pr.code.Trim().ToUpper() == "10000")
                {
                    DelLast();
                    if (!pyrst.CheckSignSuccess)
                    {
                        string wm = "此提醒不影响交易！"
                              + Environment.NewLine
                              + "验证签名失败，可能是支付宝公钥错误。"  
                              + Environment.NewLine
                              + "请在系统设置中检查支付宝公钥是否与支付宝网站中的支付宝公钥一致！"; 
                        MU.ShowOK_top(wm);
                    }

                    if (!string.IsNullOrEmpty(pr.trade_no))
                    {
                        FrmMain._trade_no = pr.trade_no;
                    }
                    if (!string.IsNullOrEmpty(pr.out_trade_no))
                    {
                        FrmMain._out_trade_no = pr.out_trade_no;
                    }

                    // The amounts are copied every time, while the trade numbers and payment time
                    // are copied only when they are non-empty.
                    FrmMain._receipt_amount = pr.receipt_amount.ToString();
                    FrmMain._buyer_pay_amount = pr.buyer_pay_amount.ToString();
                    FrmMain._total_amount = pr.total_amount.ToString();
                    if (!string.IsNullOrEmpty(pr.gmt_payment))
                    {
                        FrmMain._send_pay_date = pr.gmt_payment;
                    }
                    this._trade_status = alipayv2_trade_state.TRADE_SUCCESS;
                    FrmMain._isCancel = false;
                    this.Close();
                }
                else
                {
                    if (!string.IsNullOrEmpty(pr.code))
                    {
                        //需要顾客在手机上确认的交易，转为查询
                        if (pr.code.Trim().ToUpper() == "10003" || pr.code.Trim().ToUpper() == "20000")
                        {
                            GLog.WLog("需要查询的交易，顾客需要在手机端确认付款才能交易成功，code:" + pr.code);
                            _TradeType = MyTradeType.payquery;
                            lblMsg.Text = this._queryingDetMsg;
                            lblMsg.Visible = true;
                            bwQuery.RunWorkerAsync();
                            return;
                        }
                    }
         
                    if (!string.IsNullOrEmpty(pr.msg) )
                    {
                        // The message text is checked for a closed connection, a timeout, or both
                        // "time" and "out" in any case. For example, "Read Timeout" matches. These
                        // replies are polled instead of failed.
                        if(pr.msg.Contains("基础连接已经关闭")|| pr.msg.Contains("超时") || (pr.msg.ToLower().Contains("time") && pr.msg.ToLower().Contains("out")))
                        {
                            GLog.WLog("服务端返回的特殊错误需要查询交易状态. msg:" + pr.msg);
                            PayExpProc();
                            return;
                        }
                    }
               
                    // Any other reply is final. The message is built in this order: code, msg,
                    // sub_code, a hint for ACQ.ACCESS_FORBIDDEN, sub_msg, then the merchant order
                    // number on a new line.
                    DelLast();
                    string exstr = "支付失败:" + pr.code + " " + pr.msg;
                    if (!string.IsNullOrEmpty(pr.sub_code))
                    {
                        exstr += " " + pr.sub_code;
                    }
                    if (!string.IsNullOrEmpty(pr.sub_code) && pr.sub_code.ToUpper() == "ACQ.ACCESS_FORBIDDEN")
                    {
                        exstr += " (可能是未签约当面付，请在支付宝商户平台检查)";
                    }
                    if (!string.IsNullOrEmpty(pr.sub_msg))
                    {
                        exstr += " " + pr.sub_msg;
                    }
                    if (!string.IsNullOrEmpty(this._copypay.out_trade_no))
                    {
                        exstr += Environment.NewLine + " 商户单号:" + this._copypay.out_trade_no;
                    }
                    this.LabelReturnMsg = exstr;
                    GLog.WLog("bwTrans_RunWorkerCompleted:" + LabelReturnMsg);
                    this.Close();
                }
            }
            else
            {
                // A null reply, or one without a pay response object, also counts as a definite
                // failure.
                DelLast();
                this.LabelReturnMsg = "支付失败:未能连接到服务。";
                GLog.WLog("bwTrans_RunWorkerCompleted:" + LabelReturnMsg);
                this.Close();
            }

            #endregion
        } 


        #endregion

        /// <summary>
        /// 生成交易
        /// </summary>
        #region CreateTrans

        public string CreateTrans()
        {
            // Runs on the worker thread and touches no controls. Unlike QueryCore, it keeps
            // goods_detail and auth_code, and null or default members are left out of the JSON.
            var pSetting = new JsonSerializerSettings();
            pSetting.DefaultValueHandling = DefaultValueHandling.Ignore; //null不序列化传输！
            string strParam = Newtonsoft.Json.JsonConvert.SerializeObject(this._copypay,pSetting);

            string server_ip = FrmMain.payinfo.server_ip;
            string ServerUrl = "http://" + server_ip + ":" + GParam.serverPort + "/PayServer/AlipayV2pay"; 

            //2017-05-16 14:22:41 创建交易，通讯开始
            GLog.WLog("创建交易，通讯开始");
            DateTime t1 = DateTime.Now;
            this.strRst = MU.HttpReq(ServerUrl, strParam);
            DateTime t2 = DateTime.Now;
            double dcost = (t2 - t1).TotalSeconds;
            string sCost = " 耗时：" + dcost.ToString("N2") + "秒";

            GLog.WLog("创建交易，通讯结束:" + sCost + " 。" + strRst);
            if (dcost >= 6)
            {
                GLog.WLog("通讯耗时超过6秒" + sCost);
            }

            return strRst;
        }

        #endregion

        

        #region PayExpProc()

        /// <summary>
        /// Must run on the UI thread because it changes lblMsg. It is called only from
        /// bwTrans_RunWorkerCompleted, where bwQuery has not yet been started, so RunWorkerAsync
        /// does not find it busy.
        /// </summary>
        private void PayExpProc()
        {
            //启动查询
            lblMsg.Visible = true;
            lblMsg.Text = "创建交易时出现网络异常，请查看客户手机是否已付款。\r\n正在查询交易状态，请稍候";
            _TradeType = MyTradeType.payquery;
            bwQuery.RunWorkerAsync();
        } 
        #endregion

        /// <summary>
        /// One polling pass. The 5-second sleep comes before the query, so even the first query
        /// runs 5 seconds after polling starts, unless QueryThenCloseWin is set.
        /// </summary>
        private void bwQuery_DoWork(object sender, DoWorkEventArgs e)
        {            
            queryCount++;
            if (!QueryThenCloseWin)
            {
                System.Threading.Thread.Sleep(5000);
            }
            _queryretinfo = QueryCore();
        }

        /// <summary>
        /// Drives the polling loop. Errors are logged and shown in LabelReturnMsg but do not stop
        /// the loop. Without an error, a true result from QueryRstProc means the form has already
        /// closed. Otherwise _exit, then _stopQueryBw, then QueryThenCloseWin are checked in that
        /// order. Only if none applies does another pass start; a BackgroundWorker is no longer
        /// busy when RunWorkerCompleted is raised, so it can be restarted here.
        /// </summary>
        private void bwQuery_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Exception ex = e.Error;
                GLog.WLog("查询交易状态时异常:" + MU.GED(ex));
                LabelReturnMsg = "查询交易状态时异常:" + ex.Message;
                if (ex is System.Net.WebException)
                {
                    LabelReturnMsg = "查询交易状态时异常,请检查网络:" + ex.Message;
                }
            }

            AlipayV2QueryResult retinfo = _queryretinfo;
            if (e.Error == null && QueryRstProc(retinfo))
            {
                return; //跳出去了.
            }

            //执行到这了说明没成功。。
            if (_exit)
            {
                GLog.WLog("query 收到退出命令");
                FrmMain.EnvExit();
                return;
            }

            // This ends the loop while the form stays open. The cashier then decides through the
            // OK and cancel buttons.
            if (_stopQueryBw)
            {
                GLog.WLog("_stopQueryBw:" + _stopQueryBw.ToString());
                return;
            }

            if (QueryThenCloseWin)
            {
                GLog.WLog("QueryThenCloseWin:" + QueryThenCloseWin.ToString());
                this.Close();
                //只查询一次。
            }
            else
            {
                GLog.WLog("已查询次数：" + queryCount.ToString());
                bwQuery.RunWorkerAsync();
            }
        }

        private void FrmWaitWx_FormClosing(object sender, FormClosingEventArgs e)
        {

            try
            {
                // Only the countdown timer is stopped on closing.
                this.timer1.Enabled = false;
            }
            catch (Exception ex)
            {
                GLog.WLog("FrmWaitWx_FormClosing ex:" + ex.Message);
            }
           

        }

        /// <summary>
        /// Clears goods_detail only, so auth_code is still sent. The reply is stored in _strRefund
        /// and timed like the other requests.
        /// </summary>
        private void bwRefund_DoWork(object sender, DoWorkEventArgs e)
        {
            //去掉goods_detail的处理
            _copypay.goods_detail = null;
            var pSetting = new JsonSerializerSettings();
            pSetting.DefaultValueHandling = DefaultValueHandling.Ignore; //null不序列化传输！
            string strParam = Newtonsoft.Json.JsonConvert.SerializeObject(this._copypay, pSetting);
            string server_ip = FrmMain.payinfo.server_ip;
            string qpayserver = "http://" + server_ip + ":" + GParam.serverPort + "/PayServer/AlipayV2refund";

            GLog.WLog("退款开始");
            DateTime t1 = DateTime.Now;
            this._strRefund = MU.HttpReq(qpayserver, strParam);
            DateTime t2 = DateTime.Now;
            double dcost = (t2 - t1).TotalSeconds;
            string sCost = " 耗时：" + dcost.ToString("N2") + "秒";
            GLog.WLog("退款结束：" + sCost + " 。" + _strRefund);
            if (dcost >= 6)
            {
                GLog.WLog("通讯耗时超过6秒" + sCost);
            }
        }

        private void bwRefund_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            #region bwTrans_RunWorkerCompleted

            // Every path through this handler ends by closing the form. On a worker error or an
            // unparsable reply, a message box is shown, but LabelReturnMsg is set only in the
            // error case.
            if (e.Error != null)
            {
                Exception ex = e.Error;
                MU.ShowOK_top(ex.Message);
                this.LabelReturnMsg = "退款失败:" + ex.Message;
                GLog.WLog(ex.Message);
                this.Close();                  
                return;
            }

            AlipayV2RefundResult pyrst = null;
            try
            {
                pyrst = Newtonsoft.Json.JsonConvert.DeserializeObject<AlipayV2RefundResult>(this._strRefund);
            }
            catch (Exception jsonex)
            {
                GLog.WLog(_strRefund);
                MU.ShowOK_top(jsonex.Message);
                this.Close();
                return;
            }

            if (pyrst != null && pyrst.alipay_trade_refund_response != null)
            {
                alipay_trade_refund_response pr = pyrst.alipay_trade_refund_response;
                // "10000" marks the refund as done through TRADE_SUCCESS. Any other code builds a
                // labelled code, msg, sub_code and sub_msg message, which is shown, logged and
                // returned in LabelReturnMsg.
                if (!string.IsNullOrEmpty(pr.code) && pr.code.Trim().ToUpper() == "10000")
                {

                    _trade_status = alipayv2_trade_state.TRADE_SUCCESS;
                    this.Close();
                    return;
                }
                else
                {
                    string exstr = "退款失败:" + pr.code + " " + pr.msg;
                    if (!string.IsNullOrEmpty(pr.sub_code))
                    {
                        exstr += " sub_code:" + pr.sub_code;
                    }
                    if (!string.IsNullOrEmpty(pr.sub_msg))
                    {
                        exstr += " sub_msg:" + pr.sub_msg;
                    }

                    this.LabelReturnMsg = exstr;
                    MU.ShowOK_top(exstr);                   
                    GLog.WLog(exstr);
                }
            }
            else
            {
                this.LabelReturnMsg = "退款失败:未能连接到服务。";
            }
            this.Close();
            #endregion
        }

        private void bwPrecreate_DoWork(object sender, DoWorkEventArgs e)
        {
            GLog.WLog("创建二维码开始");
            // Serialized with default settings, so unlike the other requests, null members are
            // included in the JSON. No timing is logged.
            string strParam = Newtonsoft.Json.JsonConvert.SerializeObject(this._copypay);
            string server_ip = FrmMain.payinfo.server_ip;
            string qpayserver = "http://" + server_ip + ":" + GParam.serverPort + "/PayServer/AlipayV2precreate";
            this._strPrecreate = MU.HttpReq(qpayserver, strParam);
            GLog.WLog("创建二维码结束：" + _strPrecreate);
        }

        /// <summary>
        /// 创建二维码以后回调处理
        /// </summary>
        private void bwPrecreate_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            #region bwPrecreate_RunWorkerCompleted

            // On "10000", TRADE_SUCCESS only signals that the QR code was created; this handler
            // does not check any payment. Every branch closes the form.
            if (e.Error != null)
            {
                Exception ex = e.Error;
                MU.ShowOK_top(ex.Message);
                this.Close();

                return;
            }

            AlipayV2PrecreateResult pyrst = null;
            try
            {
                pyrst = Newtonsoft.Json.JsonConvert.DeserializeObject<AlipayV2PrecreateResult>(this._strPrecreate);

                if (pyrst != null && pyrst.alipay_trade_precreate_response != null)
                {
                    alipay_trade_precreate_response pr = pyrst.alipay_trade_precreate_response;
                    if (!string.IsNullOrEmpty(pr.code) && pr.code.Trim().ToUpper() == "10000")
                    {
                        if (!string.IsNullOrEmpty(pr.trade_no))
                        {
                            FrmMain._trade_no = pr.trade_no;
                        }

                        // The QR content is kept in GParam for whatever displays it after this
                        // form closes.
                        GParam.qr_code = pr.qr_code;
                                                                      //gen_qrcode_img启用的意义是，早期为了处理一些特殊情况，有的行业
                                                                      //拿不到支付宝那个二维码 ，需要自己生成，所以有此开关。
                        if (GParam.gen_qrcode_img == "1")
                        {
                            GLog.WLog("gen_qrcode_img为1");
                            // The image is generated from the returned QR content, keyed by
                            // FrmMain.payinfo's order number rather than _copypay's.
                            FrmMain.GenQrCodeFromUrl(pr.qr_code,FrmMain.payinfo.out_trade_no); //用当前对象再次生成就行了.
                        }

                        FrmMain._isCancel = false;
                        this._trade_status = alipayv2_trade_state.TRADE_SUCCESS;
                        this.Close();
                        return;
                    }
                    else
                    {
                        string exstr = "支付失败:" + pr.code + " " + pr.msg;
                        if (!string.IsNullOrEmpty(pr.sub_code))
                        {
                            exstr += " " + pr.sub_code;
                        }

                        if (!string.IsNullOrEmpty(pr.sub_code) && pr.sub_code.ToUpper() == "ACQ.ACCESS_FORBIDDEN")
                        {
                            exstr += " (可能是未签约当面付2.0，请检查)";
                        }

                        if (!string.IsNullOrEmpty(pr.sub_msg))
                        {
                            exstr += " " + pr.sub_msg;
                        }
                      
                        MU.ShowOK_top(exstr);
                    }
                }
                else
                {
                    this.LabelReturnMsg = "支付失败:未能连接到服务。";
                    MU.ShowOK_top(LabelReturnMsg);
                }
                // This Close is inside the try, so any exception raised along the way is caught
                // below and reported with a message box.
                this.Close();
            }
            catch (Exception jsonex)
            {
                GLog.WLog(this._strPrecreate);
                MU.ShowOK_top(jsonex.Message);
                this.Close();
                return;
            }
            #endregion
        }


        /// <summary>
        /// 写上一笔交易单据（显示结算页面那种）到lastQueryInfo.ini文件
        /// </summary>
        #region WriteLastQueryOrderIni
        public void WriteLastQueryOrderIni(string tradeStatus)
        {
            //自己程序处理上一笔交易，而不是Post到Pos上。
            SIIniFile.SetLocalSysParam(GParam.IniSectionName, "trade_status", tradeStatus, GParam.LastQueryOrderIniFname);
            // The four values come from FrmMain.payinfo, not from _copypay. bwTrans passes an
            // empty trade_status. DelLast removes the whole file rather than clearing these keys.
            SIIniFile.SetLocalSysParam(GParam.IniSectionName, "out_trade_no", FrmMain.payinfo.out_trade_no, GParam.LastQueryOrderIniFname);
            SIIniFile.SetLocalSysParam(GParam.IniSectionName, "flow_no", FrmMain.payinfo.flow_no, GParam.LastQueryOrderIniFname);
            SIIniFile.SetLocalSysParam(GParam.IniSectionName, "total_amount", FrmMain.payinfo.total_amount, GParam.LastQueryOrderIniFname);
        } 
        #endregion
        private void btnExit_Click(object sender, EventArgs e)
        {
            GLog.WLog("点击了退出");
            // Cancel is a two-step action. The first click (OK still hidden) pauses the countdown
            // and polling, offers OK, and locks cancel for 3 seconds through tmrEnableCancelBtn. A
            // second click sets _exit and exits the environment. If a query pass is still running,
            // _exit also makes that pass exit when it completes.
            if (btnOK.Visible)
            {
                _exit = true;
                FrmMain.EnvExit();
            }
            else
            {
                btnExit.Enabled = false;
                tmrEnableCancelBtn.Start();
                btnOK.Visible = true;
                btnOK.Focus();
                lblMsg.Text = "顾客正在支付中，请按以下的场景选择：\r\n\r\n1、如果确认顾客交易支付成功，请选择确定键，将继续查询\r\n当前交易。\r\n\r\n2、如果确认顾客取消了当前支付交易，请选择取消键，将\r\n回到结算界面，请再次按支付宝付款或改用其它方式付款。\r\n";
                timer1.Enabled = false;
                lblTick.Visible = false;
                // Any query pass already running is not interrupted. It finishes, and on an
                // unsuccessful result its completion handler sees this flag and stops.
                _stopQueryBw = true; //停止查询线程。
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
                //1、确认支付成功，点击确定，查询交易
                //2、确认取消，正常计时取消交易


                AlipayV2QueryResult retinfo = null;
                // The query runs on the UI thread, so the window does not respond until the HTTP
                // call returns. Any exception is logged and treated as a null result, which
                // QueryRstProc reports as "no result".
                try
                {
                    retinfo = QueryCore();
                }
                catch (Exception ex)
                {
                    GLog.WLog("btnOK_Click:" + MU.GED(ex));
                }
                if (QueryRstProc(retinfo))
                {
                    return; //跳出去了.
                }
                else
                {
                    //执行到这了说明没成功。不关了。让他继续付。
                    _btnClick++;
                    lblLoading.Text = string.Format("没有查到支付成功交易{0}次，可继续按确定查询支付交易", this._btnClick.ToString());
                    lblLoading.ForeColor = Color.Red;
                }               
        }

        /// <summary>
        /// 删除上一笔交易
        /// 当到达金额输入页面时，如果用户没进行任何操作，则不提示上一笔交易了
        /// </summary>
        #region DelLast
        private void DelLast()
        {
            try
            {
                GLog.WLog("删除最后查询单据");
                // File.Delete does not throw when the file is missing. Other exceptions, such as
                // access errors, are swallowed so that closing continues.
                System.IO.File.Delete(GParam.LastQueryOrderIniFname);
            }
            catch (Exception)
            {
            }
        } 
        #endregion

        private bool QueryRstProc(AlipayV2QueryResult retinfo)
        {
            // An empty or missing trade_status is treated as still waiting, so it keeps the loop
            // going.
            string state = "WAIT_BUYER_PAY"; //不正常的状态当交易下单

            // Returns true only when it has closed the form. A null result and code "20000" both
            // return false. With code "10000", TRADE_CLOSED, TRADE_FINISHED and TRADE_SUCCESS
            // close the form, and any other status returns false. Any other non-empty code, or an
            // empty code, closes the form as a failure.
            if (retinfo != null && retinfo.alipay_trade_query_response != null)
            {
                alipay_trade_query_response pr = retinfo.alipay_trade_query_response;

                if (!string.IsNullOrEmpty(pr.code) && pr.code.Trim().ToUpper() == "10000")
                {

                    if (!string.IsNullOrEmpty(pr.trade_status)
                        && !string.IsNullOrEmpty(pr.trade_status.Trim()))
                    {
                        // The status is trimmed and upper-cased, so " trade_success " is treated
                        // as TRADE_SUCCESS.
                        state = pr.trade_status.Trim().ToUpper();
                    }

                    if (state == "TRADE_CLOSED")
                    {
                        DelLast();
                        this.timer1.Enabled = false;
                        this._trade_status = alipayv2_trade_state.TRADE_CLOSED;
                        this.LabelReturnMsg = "交易已关闭，支付失败！";
                        this.Close();
                        return true;
                    }
                    else if (state == "TRADE_FINISHED")
                    {
                        // Unlike the closed and success branches, this branch does not delete the
                        // pending record.
                        this.timer1.Enabled = false;
                        this._trade_status = alipayv2_trade_state.TRADE_FINISHED;
                        this.LabelReturnMsg = "交易结束，不可退款！";
                        this.Close();
                        return true;
                    }
                    else if (state == "TRADE_SUCCESS")
                    {
                        DelLast();
                        this.timer1.Enabled = false;
                        this._trade_status = alipayv2_trade_state.TRADE_SUCCESS;
                        if (!string.IsNullOrEmpty(pr.trade_no))
                        {
                            FrmMain._trade_no = pr.trade_no;
                        }
                        if (!string.IsNullOrEmpty(pr.out_trade_no))
                        {
                            // The order number is also written back into FrmMain.payinfo, which
                            // WriteLastQueryOrderIni reads.
                            FrmMain.payinfo.out_trade_no = pr.out_trade_no;
                            FrmMain._out_trade_no = pr.out_trade_no;
                        }
                        if (!string.IsNullOrEmpty(pr.send_pay_date))
                        {
                            FrmMain._send_pay_date = pr.send_pay_date;
                        }

                        FrmMain._receipt_amount = pr.receipt_amount.ToString();
                        FrmMain._buyer_pay_amount = pr.buyer_pay_amount.ToString();
                        FrmMain._total_amount = pr.total_amount.ToString();
                        this.LabelReturnMsg = "支付成功！";
                        this.Close();
                        return true;
                    }
                    else if (state == "WAIT_BUYER_PAY")
                    {
                        // Prefixed with minutes:seconds, so each poll shows a different message.
                        this.LabelReturnMsg = DateTime.Now.ToString("mm:ss") + " 用户支付中……";
                    }
                }
                else if (!string.IsNullOrEmpty(pr.code) && pr.code.Trim().ToUpper() == "20000")
                {
                }
                else
                {
                    if (!string.IsNullOrEmpty(pr.code))
                    {
                        // Code, msg and sub_msg are joined without separators.
                        string rst = pr.code;
                        if (!string.IsNullOrEmpty(pr.msg))
                        {
                            rst += pr.msg;
                        }
                        if (!string.IsNullOrEmpty(pr.sub_msg))
                        {
                            rst += pr.sub_msg;
                        }
                        this.LabelReturnMsg = rst;
                        this.Close();
                        return true;
                    }
                    else
                    {
                        this.LabelReturnMsg = "未知结果！";

                        this.Close();
                        return true;
                    }
                }
            }
            else
            {
                // The form stays open, and the caller decides whether to query again.
                this.LabelReturnMsg = "没有拿返回结果！请检查网络！";
                GLog.WLog(this.LabelReturnMsg);
            }
            return false;
        }

        private void tmrEnableCancelBtn_Tick(object sender, EventArgs e)
        {
            // Re-enables cancel 3 seconds after the first cancel click. The timer stops itself, so
            // it fires only once per click.
            btnExit.Enabled = true;
            this.tmrEnableCancelBtn.Stop();
        }

    }
}
