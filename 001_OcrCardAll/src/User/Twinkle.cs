using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace OcrCardAll.User
{
    /// <summary>任务栏按钮闪烁，提示长时间的任务已完成</summary>
    class Twinkle
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>
        /// FLASHW_ALL flashes both the window caption and the taskbar button.
        /// </summary>
        private const uint FLASHW_ALL = 3;

        /// <summary>
        /// count is the number of flashes and interval the milliseconds between them, where 0 means
        /// the cursor blink rate. Negative values wrap when cast to uint.
        /// </summary>
        public static void FlashWindow(Window window, int count, int interval)
        {
            try
            {
                FLASHWINFO fi = new FLASHWINFO
                {
                    hwnd = new WindowInteropHelper(window).Handle,
                    dwFlags = FLASHW_ALL,
                    uCount = (uint)count,
                    dwTimeout = (uint)interval
                };
                // FlashWindowEx needs cbSize equal to the struct's size. It is set after the
                // initializer because SizeOf takes the instance.
                fi.cbSize = (uint)Marshal.SizeOf(fi);
                FlashWindowEx(ref fi);
            }
            catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog("FlashWindow", ex)); }
        }
    }
}
