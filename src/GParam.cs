/*
 * Process-wide settings shared as static strings: Program fills the first three from AliV2CR.ini
 * before the wait window opens, and they stay empty until then.
 */
using System;
using System.IO;

namespace AliV2CR
{
    /// <summary>
    /// 全局参数，启动时从AliV2CR.ini读取
    /// </summary>
    public static class GParam
    {
        public static string serverPort = "";
        /// <summary>
        /// "1"：等待窗口最大化，面板居中
        /// </summary>
        public static string WindowMax = "";
        /// <summary>
        /// "1"：自己生成二维码图片
        /// </summary>
        public static string gen_qrcode_img = "";
        public static string IniSectionName = "AliV2CR";
        public static string LastQueryOrderIniFname = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lastQueryInfo.ini");
        /// <summary>
        /// 预下单返回的二维码
        /// </summary>
        public static string qr_code = "";
    }
}
