/*
 * Finds windows by their title text. EnumWindows collects every handle reported by
 * NativeMethods.EnumWindows into a new instance's list. FindWindowHandle reads each title and
 * returns the first handle whose title the filter accepts, or IntPtr.Zero if none does. Reading,
 * renaming and waiting all use that lookup. WaitForWindow polls the lookup once per second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace SignalStudio
{
    /// <summary>
    /// 通过该帮助函数可以寻找特定的标题文本的窗体，也就可以把某窗体显示到最前，或者改变窗体的标题文本。
    /// http://stackoverflow.com/questions/1798427/window-thread-process
    /// http://stackoverflow.com/questions/19867402/how-can-i-use-enumwindows-to-find-windows-with-a-specific-caption-title
    /// </summary>
    public class WindowHelper
    {
        /// <summary>
        /// 枚举窗口时收集到的窗口句柄。
        /// </summary>
        List<IntPtr> list = new List<IntPtr>();

        public static bool WaitForWindow(Func<string, bool> filter, int timeoutInMS)
        {
            if (filter == null)
            {
                throw new ArgumentNullException("filter");
            }

            int waitInMS = 0;
            int intervalInMS = 1 * 1000;

            string text = GetWindowText(filter);

            // A matching window with an empty title counts as not found. With a 2500 ms timeout,
            // checks run at 0, 1, 2 and 3 s, and the loop stops once waitInMS reaches 3000, so the
            // wait can run up to one interval past the timeout.
            while (string.IsNullOrEmpty(text))
            {
                Thread.Sleep(intervalInMS);
                text = GetWindowText(filter);

                waitInMS += intervalInMS;
                if (waitInMS > timeoutInMS)
                {
                    break;
                }
            }

            return (!string.IsNullOrEmpty(text));
        }

        public static List<IntPtr> EnumWindows()
        {
            // A fresh instance on each call keeps handle lists from different calls apart, because
            // Report appends to that instance's list.
            var instance = new WindowHelper();

            // 保证执行时它的结果是干净的。
            instance.list.Clear();
            NativeMethods.EnumWindows(new NativeMethods.EnumWindowProc(instance.Report), IntPtr.Zero);
            return instance.list;
        }

        private bool Report(IntPtr hWnd, int lParam)
        {
            list.Add(hWnd);
            // Returning true keeps enumeration going, so every handle is collected.
            return true;
        }

        public static string GetWindowText(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return string.Empty;
            }

            // Allocate correct string length first
            int length = NativeMethods.GetWindowTextLength(handle);
            // One extra character of capacity leaves room for the terminating null, and the
            // capacity is passed as the buffer size.
            StringBuilder sb = new StringBuilder(length + 1);
            NativeMethods.GetWindowText(handle, sb, sb.Capacity);

            string result = sb.ToString();
            return result;
        }

        /// <summary>
        /// 获取窗口标题文本。
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static string GetWindowText(Func<string, bool> filter)
        {
            var handle = FindWindowHandle(filter);

            return GetWindowText(handle);
        }

        public static void RenameWindowText(Func<string, bool> filter, string newText)
        {
            var handle = FindWindowHandle(filter);
            if (handle == IntPtr.Zero)
            {
                return;
            }

            NativeMethods.SetWindowText(handle, newText);
        }

        public static IntPtr FindWindowHandle(Func<string, bool> filter)
        {
            // The filter runs on every title, including empty ones from untitled windows.
            var query =
                from hWnd in EnumWindows()
                let text = GetWindowText(hWnd)
                where filter(text)
                select hWnd;

            // No match yields IntPtr.Zero, which GetWindowText(IntPtr) and RenameWindowText treat
            // as not found.
            return query.FirstOrDefault();
        }
    }
}
