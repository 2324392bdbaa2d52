using System;
using System.IO;
using ImageMagick;
using OcrService;

namespace OcrCardAll.MagickTests
{
    /// <summary>
    /// Set-up for the picture tests: Magick.NET is loaded before anything can load System.Drawing (libgdiplus after
    /// Magick's native library works, the other order aborts Mono), then one web-service stand-in on free loopback
    /// ports (the other test project runs at the same time and holds 8282), its own data folder and the working folder.
    /// </summary>
    static class TestEnv
    {
        public static readonly OcrServer Server;
        public static readonly string Root;

        static TestEnv()
        {
            MagickNET.Initialize();
            using (new MagickImage(MagickColors.White, 1, 1)) { }
            // System.Drawing's fonts after Magick's own fontconfig
            Environment.SetEnvironmentVariable("FONTCONFIG_FILE", "/etc/fonts/fonts.conf");

            Root = Path.Combine(Path.GetTempPath(), "ocrcardall-magicktests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            string data = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? Root, typeof(TestEnv).Assembly.GetName().Name);
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            string users = Path.Combine(Root, "users.txt");
            File.WriteAllText(users, "vip,secret,21,100\nfree,secret,8,1\n");
            string baseUrl = "http://127.0.0.1:" + OcrServer.FreeTcpPort() + "/";
            Server = new OcrServer(baseUrl, users, Path.Combine(Root, "service"), 0);
            Server.Start();
            Environment.SetEnvironmentVariable("OCRCARDALL_SERVICE", baseUrl);
            Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(TestEnv).Assembly.Location));
        }

        public static void Ensure() { }

        /// <summary>A new empty folder for one test's own files.</summary>
        public static string NewDir()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
