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
        static readonly int Port = StartPayServer();
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        static int boxes;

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
            return MU.HttpReq("http://127.0.0.1:" + Port + action, "{\"out_trade_no\":\"" + out_trade_no + "\"}");
        }

        static T Ctl<T>(Form frm, string name) where T : Control
        {
            return (T)frm.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// 按命令行打开等待窗口直到关闭；提示框像收银员一样按确定关掉
        /// </summary>
        static FrmWaitWx Run(string[] args, Action<FrmWaitWx> onTick = null, int port = 0)
        {
            SIIniFile.SetLocalSysParam(GParam.IniSectionName, "serverPort", (port == 0 ? Port : port).ToString(), Path.Combine(Dir, "AliV2CR.ini"));
            FrmMain._trade_no = FrmMain._out_trade_no = FrmMain._send_pay_date = GParam.qr_code = "";
            FrmMain._isCancel = true;
            boxes = 0;
            FrmWaitWx frm = Program.CreateWaitForm(args);
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is FrmWaitWx));
                    if (box != null)
                    {
                        boxes++;
                        box.Controls.OfType<Button>().First().PerformClick();
                    }
                    else if (onTick != null && frm.Visible)
                    {
                        onTick(frm);
                    }
                };
                timer.Start();
                frm.ShowDialog();
            }
            return frm;
        }

        [Fact]
        public void TransPaidAtOnce()
        {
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
    }
}
