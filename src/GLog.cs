/*
 * Appends timestamped lines to a per-day UTF-8 log named yyyyMMdd.log in the program folder, under
 * a lock so writers in this process don't interleave.
 */
using System;
using System.IO;
using System.Text;

namespace AliV2CR
{
    /// <summary>
    /// 日志，每天一个文件，放在程序目录下
    /// </summary>
    public static class GLog
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// 写一行日志：yyyy-MM-dd HH:mm:ss msg
        /// </summary>
        public static void WLog(string msg)
        {
            DateTime now = DateTime.Now;
            // One clock read gives both the file name and the stamp, so the two always agree on
            // the date.
            string fname = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, now.ToString("yyyyMMdd") + ".log");
            lock (_lock)
            {
                File.AppendAllText(fname, now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine, Encoding.UTF8);
            }
        }
    }
}
