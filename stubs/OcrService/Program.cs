// Stand-in for the program's web service, as a console program:
//   OcrService.exe <base url> <users file> <data folder> [newer version] [ws port]
// e.g. mono OcrService.exe http://127.0.0.1:8090/ users.txt /tmp/ocrdata 9.0.0.0
// Start the client with OCRCARDALL_SERVICE set to the same base url. Runs until Enter or Ctrl-C.
using System;
using System.Threading;

namespace OcrService
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: OcrService.exe <base url> <users file: user,password,intrank,coins[,remainDays] a line> <data folder> [newer version] [ws port]");
                return 1;
            }
            string newer = args.Length > 3 && args[3] != "" && args[3] != "-" ? args[3] : null;
            int wsPort = args.Length > 4 ? int.Parse(args[4]) : 8282;

            using (var server = new OcrServer(args[0], args[1], args[2], wsPort, newer))
            {
                server.Log = line => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + line);
                server.Start();
                Console.WriteLine("OcrService: " + server.BaseUrl + " (WebSocket port " + server.WsPort + "), data in " + server.DataFolder
                    + (newer != null ? ", offering version " + newer : "") + ". Enter or Ctrl-C stops it.");

                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                // Without a console (input closed), only Ctrl-C or the end of the process stops it.
                new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
