/*
 * Entry point: checks the command line, loads settings from AliV2CR.ini, builds the trade in
 * FrmMain.payinfo and shows the wait window modally; when it closes, the result is printed and 0
 * returned. Bad arguments print the usage text and return 1 before the ini is read or a log line
 * written.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace AliV2CR
{
    public static class Program
    {
        const string Usage = "用法：\r\n"
            + "  AliV2CR.exe trans     <out_trade_no> <total_amount> <auth_code> [flow_no]\r\n"
            + "  AliV2CR.exe precreate <out_trade_no> <total_amount>\r\n"
            + "  AliV2CR.exe refund    <out_trade_no> <total_amount>\r\n"
            + "  AliV2CR.exe payquery  <out_trade_no> [once]";

        [STAThread]
        static int Main(string[] args)
        {
            FrmWaitWx frm = CreateWaitForm(args);
            if (frm == null)
            {
                Console.WriteLine(Usage);
                return 1;
            }
            frm.ShowDialog();
            FrmMain.PrintResult(frm);
            return 0;
        }

        /// <summary>
        /// 读取设置和命令行，生成当前交易，返回等待窗口；参数不对时返回null
        /// </summary>
        public static FrmWaitWx CreateWaitForm(string[] args)
        {
            if (args.Length < 2 || !Enum.IsDefined(typeof(MyTradeType), args[0]))
            {
                return null;
            }
            MyTradeType tradeType = (MyTradeType)Enum.Parse(typeof(MyTradeType), args[0]);
            // Minimum argument counts: trans needs 4 (type, order, amount, auth code), payquery 2,
            // refund and precreate 3; "trans T0 1.00" has 3 and is refused.
            if (args.Length < (tradeType == MyTradeType.trans ? 4 : tradeType == MyTradeType.payquery ? 2 : 3))
            {
                return null;
            }

            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AliV2CR.ini");
            GParam.serverPort = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "serverPort", ini);
            GParam.WindowMax = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "WindowMax", ini);
            GParam.gen_qrcode_img = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "gen_qrcode_img", ini);

            FrmMain.payinfo = new AlipayV2PayInfo
            {
                server_ip = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "server_ip", ini),
                out_trade_no = args[1],
                total_amount = tradeType == MyTradeType.payquery ? null : args[2],
                auth_code = tradeType == MyTradeType.trans ? args[3] : null,
                flow_no = tradeType == MyTradeType.trans && args.Length > 4 ? args[4] : null
            };
            GLog.WLog("启动：" + string.Join(" ", args));

            // A JSON round trip gives the window its own copy, so changes made through it don't
            // reach FrmMain.payinfo.
            AlipayV2PayInfo copypay = JsonConvert.DeserializeObject<AlipayV2PayInfo>(JsonConvert.SerializeObject(FrmMain.payinfo));
            FrmWaitWx frm = new FrmWaitWx(copypay, tradeType);
            // "once" counts only for payquery and only as the third argument; anything else there
            // is ignored.
            frm.QueryThenCloseWin = tradeType == MyTradeType.payquery && args.Length > 2 && args[2] == "once";
            return frm;
        }
    }
}
