using System;
using System.IO;
using OcrService;

namespace OcrCardAll.Tests
{
    /// <summary>
    /// One web-service stand-in for the whole test run, on a free loopback port (its WebSocket on 8282, where the
    /// program connects), and the setting that points the program at it. Must run before Data is first touched.
    /// </summary>
    static class TestEnv
    {
        public static readonly OcrServer Server;
        public static readonly string Root;

        static TestEnv()
        {
            Root = Path.Combine(Path.GetTempPath(), "ocrcardall-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // each test project gets its own data folder under the one the run is given (Mono reads XDG_DATA_HOME)
            string data = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? Root, typeof(TestEnv).Assembly.GetName().Name);
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            string users = Path.Combine(Root, "users.txt");
            File.WriteAllText(users, "vip,secret,21,100,45\nfree,secret,8,1\n");
            string baseUrl = "http://127.0.0.1:" + OcrServer.FreeTcpPort() + "/";
            Server = new OcrServer(baseUrl, users, Path.Combine(Root, "service"));
            Server.Start();
            Environment.SetEnvironmentVariable("OCRCARDALL_SERVICE", baseUrl);
            // the tests run in the program's folder, as the program starts from there
            Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(TestEnv).Assembly.Location));
        }

        public static void Ensure() { }
    }
}
