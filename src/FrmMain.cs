/*
 * Holds the current trade and its outcome in static fields and writes them to standard output as
 * key=value lines for the calling program. Program fills payinfo before the wait window opens. The
 * underscore fields start empty and _isCancel starts true, and PrintResult reads whatever they
 * hold at exit, whether the window closed normally or the cashier cancelled through EnvExit.
 * GenQrCodeFromUrl turns a QR code text into a PNG file beside the executable.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QRCoder;

namespace AliV2CR
{
    /// <summary>
    /// 主程序：当前交易及其结果
    /// </summary>
    public static class FrmMain
    {
        public static AlipayV2PayInfo payinfo = new AlipayV2PayInfo();

        public static string _trade_no = "";
        public static string _out_trade_no = "";
        public static string _receipt_amount = "";
        public static string _buyer_pay_amount = "";
        public static string _total_amount = "";
        public static string _send_pay_date = "";
        /// <summary>
        /// 交易成功前为true
        /// </summary>
        public static bool _isCancel = true;

        /// <summary>
        /// 收银员再次取消：输出结果，按取消立即退出程序
        /// </summary>
        public static void EnvExit()
        {
            GLog.WLog("收银员取消交易，退出程序");
            // The wait window may not be open; PrintResult then prints WAIT_BUYER_PAY and an empty
            // message.
            PrintResult(Application.OpenForms.OfType<FrmWaitWx>().FirstOrDefault());
            // Exits with code 0, the same code Main returns after a normal close, so the caller
            // has to read the printed lines to tell the outcomes apart.
            Environment.Exit(0);
        }

        /// <summary>
        /// 以key=value行输出交易结果
        /// </summary>
        public static void PrintResult(FrmWaitWx frm)
        {
            Console.WriteLine("trade_status=" + (frm == null ? alipayv2_trade_state.WAIT_BUYER_PAY : frm.trade_status));
            Console.WriteLine("LabelReturnMsg=" + (frm == null ? "" : frm.LabelReturnMsg));
            Console.WriteLine("trade_no=" + _trade_no);
            Console.WriteLine("out_trade_no=" + _out_trade_no);
            Console.WriteLine("receipt_amount=" + _receipt_amount);
            Console.WriteLine("buyer_pay_amount=" + _buyer_pay_amount);
            Console.WriteLine("total_amount=" + _total_amount);
            Console.WriteLine("send_pay_date=" + _send_pay_date);
            Console.WriteLine("isCancel=" + _isCancel);
            Console.WriteLine("qr_code=" + GParam.qr_code);
        }

        /// <summary>
        /// 把url生成二维码图片，存为程序目录下的out_trade_no.png
        /// </summary>
        public static void GenQrCodeFromUrl(string url, string out_trade_no)
        {
            using (QRCodeGenerator gen = new QRCodeGenerator())
            using (QRCodeData data = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.M))
            {
                string fname = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, out_trade_no + ".png");
                // Each QR module is drawn 10 pixels wide; the name comes from out_trade_no, so a
                // second call for the same trade overwrites the file.
                File.WriteAllBytes(fname, new PngByteQRCode(data).GetGraphic(10));
                GLog.WLog("生成二维码图片：" + fname);
            }
        }
    }
}
