/*
 * Every message goes to the debug output, and while the static log mode is on it is also kept with
 * a timestamp in a shared buffer. On demand, the buffer is shown in a message box and emptied.
 */
using System;
using System.Text;
using System.Windows;

namespace WlanDialer.Helpers
{
    /// <summary>
    /// 日志工具：日志模式开启时记录消息，关闭日志模式时显示记录的内容。
    /// </summary>
    public class LogUtil
    {
        /// <summary>
        /// 日志模式，由主界面连续点击图片切换。
        /// </summary>
        public static bool model = false;

        private static StringBuilder messages = new StringBuilder();

        public static void WriteMessage(string msg)
        {
            System.Diagnostics.Debug.WriteLine(msg);
            if (!model)
            {
                return;
            }
            // Both methods lock the same buffer, so a write from another thread cannot interleave
            // with copying and clearing.
            lock (messages)
            {
                messages.AppendLine(DateTime.Now.ToString("HH:mm:ss") + " " + msg);
            }
        }

        /// <summary>
        /// 显示日志模式期间记录的消息，并清空记录。
        /// </summary>
        public static void ShowLogMessage()
        {
            string text;
            lock (messages)
            {
                text = messages.ToString();
                messages.Clear();
            }
            MessageBox.Show(text.Length == 0 ? "没有日志" : text, "日志", MessageBoxButton.OK);
        }
    }
}
