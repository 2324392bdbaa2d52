using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Windows;

namespace GeckoFX
{
    public partial class App : Application
    {
        /// <summary>
        /// Runs the login window modally and never falls through: every path ends the process
        /// through Environment.Exit, either from HandleStartupException or from the browser's
        /// completion handler.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                base.OnStartup(e);
                string url = null;
                string exename = null;
                // Either no arguments or at least two; a single argument throws on Args[1] and
                // lands in the catch.
                if (e.Args.Length != 0)
                {
                    url = e.Args[0];
                    exename = e.Args[1];
                }
                MainWindow wd = new MainWindow(url, exename);

                wd.ShowDialog();
            }
            catch (Exception ex)
            {
                HandleStartupException(ex, "applog.log", "app");
            }
        }

        /// <summary>
        /// Always exits with code 1, even for a normal close where ex is null; only a non-null ex
        /// sends "500" to the host.
        /// </summary>
        public static void HandleStartupException(Exception ex = null, string errfilse = "", string text = "")
        {
            string exceptionMsg = "正常信息：";
            if (ex != null)
            {
                SetPipes("500");
                exceptionMsg = ex.Message.ToString();
            }
            WriteText(errfilse, exceptionMsg + " | " + text);
            Environment.Exit(1);
        }

        public static bool WriteText(string sFileName, string str, bool ansi = false, bool newstr = false)
        {
            try
            {
                using (var fs = new FileStream(sFileName, newstr ? FileMode.Create : FileMode.Append, FileAccess.Write))
                using (var sw = ansi ? new StreamWriter(fs, Encoding.Default) : new StreamWriter(fs, Encoding.UTF8))
                {
                    sw.WriteLine(str);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("WriteText_ex:" + ex);
            }
            return false;
        }

        /// <summary>
        /// Connect has no timeout, so this blocks until a host opens the "login" pipe on the local
        /// machine.
        /// </summary>
        public static void SetPipes(string url)
        {
            using (var pipeClient = new NamedPipeClientStream(".", "login", PipeDirection.Out))
            {
                pipeClient.Connect();
                using (StreamWriter sw = new StreamWriter(pipeClient))
                {
                    sw.WriteLine(url);
                    sw.Flush();
                }
            }
        }
    }
}
