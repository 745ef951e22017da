/*
 * Small helpers shared by the program and the tests: a blocking JSON POST, a message box forced
 * above other windows, and a text dump of an exception chain for the log.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace AliV2CR
{
    /// <summary>
    /// 通用方法
    /// </summary>
    public static class MU
    {
        /// <summary>
        /// POST JSON到url，返回应答文本；WebException由调用方处理
        /// </summary>
        public static string HttpReq(string url, string body)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream rs = req.GetRequestStream())
            {
                rs.Write(data, 0, data.Length);
            }
            // GetResponse throws WebException when the server answers with an error status, such
            // as the stub's 404 for an unknown path, so no body is returned then.
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// 在最顶层窗口之上显示确定提示框
        /// </summary>
        public static void ShowOK_top(string msg)
        {
            // An unshown TopMost form is used as owner so the box comes up above a maximized wait
            // window; the form is disposed once the box closes.
            using (Form top = new Form { TopMost = true })
            {
                MessageBox.Show(top, msg, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// 异常的类型、消息、堆栈及内部异常，写日志用
        /// </summary>
        public static string GED(Exception ex)
        {
            string s = string.Format("异常类型：{0}\r\n异常消息：{1}\r\n异常信息：{2}\r\n", ex.GetType().Name, ex.Message, ex.StackTrace);
            if (ex.InnerException != null)
            {
                // Recurses down the InnerException chain, so a two-deep chain gives the outer
                // block, then "InnerException " and the inner block.
                s += "InnerException " + GED(ex.InnerException);
            }
            return s;
        }
    }
}
