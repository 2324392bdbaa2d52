// Stand-in for GeckoFX's Xpcom (the Firefox/XULRunner engine start-up). There is no engine here:
// the browser control hands on to System.Windows.Forms.WebBrowser, so Initialize does nothing.
namespace Gecko
{
    public static class Xpcom
    {
        public static void Initialize(string binDirectory)
        {
        }
    }
}
