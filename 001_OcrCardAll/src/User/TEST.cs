using System;
using System.Threading;

namespace OcrCardAll.User
{
    class TEST
    {
        /// <summary>跟踪调用线程（添加文件夹、PDF/Word转图片前）</summary>
        public static void TestThread()
        {
            // Prints the caller's thread; the apartment state shows whether it is an STA (UI)
            // thread or a pool thread.
            Thread t = Thread.CurrentThread;
            Console.WriteLine("TestThread: id=" + t.ManagedThreadId + " name=" + t.Name + " apartment=" + t.GetApartmentState() + " pool=" + t.IsThreadPoolThread);
        }
    }
}
