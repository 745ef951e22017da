/*
 * End-to-end tests that run each command line through Program.CreateWaitForm and the real wait
 * window against a PayServer stub started once on a free loopback port. Run points AliV2CR.ini at
 * that port, resets the shared result fields and drives the modal dialog with a 100 ms WinForms
 * timer that clicks OK on any other open form and otherwise calls a per-test callback. Because
 * results live in static fields and the ini file and the stub's trade table are shared, tests run
 * one at a time and different tests use different order numbers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using AliV2CR.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AliV2CR.Tests
{
    /// <summary>
    /// 每个任务经Program.CreateWaitForm打开FrmWaitWx，对测试进程内的支付服务端替身运行
    /// </summary>
    public class WaitDialogTests
    {
        /// <summary>
        /// Initialized on first use of the class, so every test shares one stub and its trades; the
        /// tests don't stop it.
        /// </summary>
        static readonly int Port = StartPayServer();
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Message boxes closed by Run's timer during the current Run.
        /// </summary>
        static int boxes;

        /// <summary>
        /// Asks the OS for an unused loopback port by binding port 0, then frees it; it also serves
        /// as a port nothing listens on.
        /// </summary>
        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static int StartPayServer()
        {
            int port = FreePort();
            new PayServer(port).Start();
            return port;
        }

        static string Buyer(string action, string out_trade_no)
        {
            // Calls the stub-only buyer actions by out_trade_no; the number is spliced into the
            // JSON unescaped, so it must not contain quotes.
            return MU.HttpReq("http://127.0.0.1:" + Port + action, "{\"out_trade_no\":\"" + out_trade_no + "\"}");
        }

        static T Ctl<T>(Form frm, string name) where T : Control
        {
            // Searches child controls recursively and takes the first match; an absent name throws
            // IndexOutOfRangeException.
            return (T)frm.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// 按命令行打开等待窗口直到关闭；提示框像收银员一样按确定关掉
        /// </summary>
        static FrmWaitWx Run(string[] args, Action<FrmWaitWx> onTick = null, int port = 0)
        {
            // serverPort is rewritten before CreateWaitForm reads the ini; passing a port lets a
            // test aim at one with no listener.
            SIIniFile.SetLocalSysParam(GParam.IniSectionName, "serverPort", (port == 0 ? Port : port).ToString(), Path.Combine(Dir, "AliV2CR.ini"));
            // Clears results an earlier Run left in the static fields the assertions read.
            FrmMain._trade_no = FrmMain._out_trade_no = FrmMain._send_pay_date = GParam.qr_code = "";
            FrmMain._isCancel = true;
            boxes = 0;
            FrmWaitWx frm = Program.CreateWaitForm(args);
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // Any open form other than the wait window is taken to be a message box;
                    // clicking its first button answers it like the cashier pressing OK.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is FrmWaitWx));
                    if (box != null)
                    {
                        boxes++;
                        box.Controls.OfType<Button>().First().PerformClick();
                    }
                    else if (onTick != null && frm.Visible)
                    {
                        // The callback runs only while no box is open and the dialog is visible.
                        onTick(frm);
                    }
                };
                timer.Start();
                // Blocks until the window closes; the timer ticks on this thread's message loop
                // meanwhile.
                frm.ShowDialog();
            }
            return frm;
        }

        [Fact]
        public void TooFewOrUnknownArgumentsGiveNoDialog()
        {
            // trans with 3 arguments is one short and "pay" is no trade type, while payquery needs
            // only the order number.
            Assert.Null(Program.CreateWaitForm(new[] { "trans", "T0", "1.00" }));
            Assert.Null(Program.CreateWaitForm(new[] { "pay", "T0", "1.00", "281234567890123456" }));
            Assert.NotNull(Program.CreateWaitForm(new[] { "payquery", "T0" }));
        }

        [Fact]
        public void TransPaidAtOnce()
        {
            // 12.50 is within the stub's 1000 limit, so the stub pays at once and no query is
            // needed.
            FrmWaitWx frm = Run(new[] { "trans", "T1", "12.50", "281234567890123456", "F1" });
            Assert.Equal(alipayv2_trade_state.TRADE_SUCCESS, frm.trade_status);
            Assert.NotEqual("", FrmMain._trade_no);
            Assert.Equal("T1", FrmMain._out_trade_no);
            Assert.Equal("12.50", FrmMain._total_amount);
            Assert.Equal("12.50", FrmMain._receipt_amount);
            Assert.Equal("12.50", FrmMain._buyer_pay_amount);
            Assert.NotEqual("", FrmMain._send_pay_date);
            Assert.False(FrmMain._isCancel);
            Assert.False(File.Exists(GParam.LastQueryOrderIniFname));
        }

        [Fact]
        public void TransConfirmedByBuyerIsQueriedUntilPaid()
        {
            string lastIni = null;
            bool paid = false;
            // Above 1000 the stub answers 10003, so the window is expected to switch to payquery;
            // the callback snapshots the last-query ini once, then pays as the buyer when the
            // message says the user is paying.
            FrmWaitWx frm = Run(new[] { "trans", "T2", "1500.00", "281234567890123456", "F2" }, f =>
            {
                if (f._TradeType == MyTradeType.payquery && lastIni == null)
                {
                    lastIni = File.ReadAllText(GParam.LastQueryOrderIniFname);
                }
                if (!paid && f.LabelReturnMsg != null && f.LabelReturnMsg.Contains("用户支付中"))
                {
                    paid = Buyer("/buyer/pay", "T2").Contains("TRADE_SUCCESS");
                }
            });
            Assert.Equal(alipayv2_trade_state.TRADE_SUCCESS, frm.trade_status);
            // Expects the second query to be the one that sees the payment.
            Assert.Equal("正在查询交易状态(2次)", Ctl<Label>(frm, "lblLoading").Text);
            Assert.Contains("out_trade_no=T2", lastIni);
            Assert.Contains("flow_no=F2", lastIni);
            Assert.Contains("total_amount=1500.00", lastIni);
            Assert.NotEqual("", FrmMain._trade_no);
            // The last-query file must exist while querying and be gone once the trade ends.
            Assert.False(File.Exists(GParam.LastQueryOrderIniFname));
        }

        [Fact]
        public void TransGivenUpByBuyerEndsClosed()
        {
            bool closed = false;
            FrmWaitWx frm = Run(new[] { "trans", "T3", "1500.00", "281234567890123456" }, f =>
            {
                if (f._TradeType == MyTradeType.payquery && !closed)
                {
                    // Closes the trade as a buyer giving up would, once querying has started.
                    closed = Buyer("/buyer/close", "T3").Contains("TRADE_CLOSED");
                }
            });
            Assert.Equal(alipayv2_trade_state.TRADE_CLOSED, frm.trade_status);
            Assert.Equal("交易已关闭，支付失败！", frm.LabelReturnMsg);
        }

        [Fact]
        public void TransRefusedOrServerUnreachable()
        {
            // An empty auth code makes the stub refuse with ACQ.INVALID_PARAMETER.
            FrmWaitWx frm = Run(new[] { "trans", "T4", "1.00", "" });
            Assert.Equal(alipayv2_trade_state.WAIT_BUYER_PAY, frm.trade_status);
            Assert.StartsWith("支付失败:40004 Business Failed ACQ.INVALID_PARAMETER", frm.LabelReturnMsg);
            Assert.EndsWith(" 商户单号:T4", frm.LabelReturnMsg);

            // FreePort gives a port with no listener, so the connection fails.
            frm = Run(new[] { "trans", "T5", "1.00", "281234567890123456" }, null, FreePort());
            Assert.Equal(alipayv2_trade_state.WAIT_BUYER_PAY, frm.trade_status);
            Assert.Equal("支付失败：无法连接服务器，请检查网络连接！", frm.LabelReturnMsg);
            Assert.False(File.Exists(GParam.LastQueryOrderIniFname));
        }

        [Fact]
        public void QueryOnceReportsTradeOrServerError()
        {
            // Q1 is paid first, so a single query should report it and close.
            Run(new[] { "trans", "Q1", "3.00", "281234567890123456" });
            FrmWaitWx frm = Run(new[] { "payquery", "Q1", "once" });
            Assert.Equal(alipayv2_trade_state.TRADE_SUCCESS, frm.trade_status);
            Assert.Equal("支付成功！", frm.LabelReturnMsg);
            Assert.Equal("Q1", FrmMain._out_trade_no);

            // An unknown order gives the stub's 40004 failure, with code, msg and sub_msg joined
            // without spaces.
            frm = Run(new[] { "payquery", "NOSUCH", "once" });
            Assert.Equal(alipayv2_trade_state.WAIT_BUYER_PAY, frm.trade_status);
            Assert.Equal("40004Business Failed交易不存在", frm.LabelReturnMsg);
        }

        [Fact]
        public void QueryGoesOnUntilTradeDecided()
        {
            // Creates Q2 directly on the stub as an unpaid precreate, so payquery keeps polling
            // until the buyer pays.
            MU.HttpReq("http://127.0.0.1:" + Port + "/PayServer/AlipayV2precreate", "{\"out_trade_no\":\"Q2\",\"total_amount\":\"5.00\"}");
            bool paid = false;
            FrmWaitWx frm = Run(new[] { "payquery", "Q2" }, f =>
            {
                if (!paid && f.LabelReturnMsg != null && f.LabelReturnMsg.Contains("用户支付中"))
                {
                    paid = Buyer("/buyer/pay", "Q2").Contains("TRADE_SUCCESS");
                }
            });
            Assert.Equal(alipayv2_trade_state.TRADE_SUCCESS, frm.trade_status);
            Assert.Equal("5.00", FrmMain._total_amount);
        }

        [Fact]
        public void RefundPaidTradeThenBeyondWhatIsLeft()
        {
            Run(new[] { "trans", "R1", "12.50", "281234567890123456" });
            // Refunding 10.00 of 12.50 succeeds with no message box, and the stub keeps the trade
            // paid with 2.50 left.
            FrmWaitWx frm = Run(new[] { "refund", "R1", "10.00" });
            Assert.Equal(alipayv2_trade_state.TRADE_SUCCESS, frm.trade_status);
            Assert.Equal(0, boxes);

            // A second 10.00 exceeds the 2.50 left, so the stub refuses and one box is shown and
            // closed.
            frm = Run(new[] { "refund", "R1", "10.00" });
            Assert.Equal(alipayv2_trade_state.WAIT_BUYER_PAY, frm.trade_status);
            Assert.Equal("退款失败:40004 Business Failed sub_code:ACQ.REFUND_AMT_NOT_EQUAL_TOTAL sub_msg:退款金额超限", frm.LabelReturnMsg);
            Assert.Equal(1, boxes);
        }

        [Fact]
        public void PrecreateGivesQrCodeAndImage()
        {
            string ini = Path.Combine(Dir, "AliV2CR.ini");
            File.Delete(Path.Combine(Dir, "P1.png"));
            // gen_qrcode_img is "1" only for this run and is set back to "0" before any assert can
            // fail.
            SIIniFile.SetLocalSysParam(GParam.IniSectionName, "gen_qrcode_img", "1", ini);
            FrmWaitWx frm = Run(new[] { "precreate", "P1", "8.00" });
            SIIniFile.SetLocalSysParam(GParam.IniSectionName, "gen_qrcode_img", "0", ini);
            Assert.Equal(alipayv2_trade_state.TRADE_SUCCESS, frm.trade_status);
            Assert.Contains(FrmMain._trade_no, GParam.qr_code);
            Assert.False(FrmMain._isCancel);
            byte[] png = File.ReadAllBytes(Path.Combine(Dir, "P1.png"));
            // Checks that the file starts with the PNG signature bytes.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        }

        [Fact]
        public void CancelWhileWaitingThenOkQueriesOnce()
        {
            int step = 0;
            DateTime canceled = DateTime.MaxValue;
            FrmWaitWx frm = Run(new[] { "trans", "C1", "1500.00", "281234567890123456" }, f =>
            {
                Button btnExit = Ctl<Button>(f, "btnExit"), btnOK = Ctl<Button>(f, "btnOK");
                Label lblLoading = Ctl<Label>(f, "lblLoading");
                if (step == 0 && f._TradeType == MyTradeType.payquery)
                {
                    // Ticks the window's timer 29 times by hand; the exit button should still be
                    // disabled then and enabled after the 30th.
                    for (int i = 0; i < 29; i++) f.timer1_Tick(null, EventArgs.Empty);
                    Assert.False(btnExit.Enabled);
                    f.timer1_Tick(null, EventArgs.Empty);
                    Assert.True(btnExit.Enabled);
                    Assert.True(Ctl<Label>(f, "lblRedWarning").Visible);
                    btnExit.PerformClick();
                    Assert.True(btnOK.Visible);
                    Assert.StartsWith("顾客正在支付中，请按以下的场景选择", Ctl<Label>(f, "lblMsg").Text);
                    // OK after cancelling should run one more query, which finds the trade unpaid
                    // and turns the label red.
                    btnOK.PerformClick();
                    Assert.Equal("没有查到支付成功交易1次，可继续按确定查询支付交易", lblLoading.Text);
                    Assert.Equal(System.Drawing.Color.Red, lblLoading.ForeColor);
                    step = 1;
                    canceled = DateTime.Now;
                }
                else if (step == 1 && DateTime.Now - canceled > TimeSpan.FromSeconds(6))
                {
                    //查询线程已停止，窗口仍在等收银员
                    Assert.StartsWith("没有查到支付成功交易1次", lblLoading.Text);
                    // After more than 6 s with the label unchanged the buyer pays, and a further
                    // OK should query again and find the payment.
                    Buyer("/buyer/pay", "C1");
                    step = 2;
                    btnOK.PerformClick();
                }
            });
            // Step 2 shows the last OK click is what closed the window with a paid trade.
            Assert.Equal(2, step);
            Assert.Equal(alipayv2_trade_state.TRADE_SUCCESS, frm.trade_status);
        }
    }
}
