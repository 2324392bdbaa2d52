// Stand-in for the program's updater AutoUpdater.exe, started by MainClass in two ways:
//   AutoUpdater.exe "<installer url>" "<exe path>"   download the installer into the exe's folder and start it;
//   AutoUpdater.exe null <dll url> true              download the DLL into the program folder (this exe's folder).
// Exit code 0 on success, 1 on failure; messages go to the console.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace AutoUpdater
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            try
            {
                if (args[0] == "null")
                {
                    string folder = AppDomain.CurrentDomain.BaseDirectory;
                    string target = Path.Combine(folder, FileNameOf(args[1]));
                    File.WriteAllBytes(target, Download(args[1]));
                    Console.WriteLine("已下载: " + target);
                    return 0;
                }

                string installer = FileNameOf(args[0]);
                string exeFolder = Path.GetDirectoryName(Path.GetFullPath(args[1]));
                byte[] setup = Download(args[0]);
                string path = Path.Combine(exeFolder, installer);
                File.WriteAllBytes(path, setup);
                Console.WriteLine("已下载安装程序: " + path);
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("升级失败: " + ex.Message);
                return 1;
            }
        }

        /// <summary>The last segment of the url's path, e.g. OcrCardAll_setup.exe.</summary>
        private static string FileNameOf(string url)
        {
            string name = Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath));
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("the url names no file: " + url);
            return name;
        }

        private static byte[] Download(string url)
        {
            using (var client = new WebClient())
            {
                return client.DownloadData(url);
            }
        }
    }
}
