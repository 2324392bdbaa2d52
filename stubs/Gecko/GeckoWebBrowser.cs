// Stand-in for GeckoFX's GeckoWebBrowser control: it hands on to the framework's own
// System.Windows.Forms.WebBrowser (Url, DocumentCompleted) and sends the
// "general.useragent.override" preference as the User-Agent of its navigations.
using System.Windows.Forms;

namespace Gecko
{
    public class GeckoWebBrowser : WebBrowser
    {
        public new void Navigate(string url)
        {
            var ua = GeckoPreferences.User["general.useragent.override"] as string;
            if (ua == null) base.Navigate(url);
            else base.Navigate(url, null, null, "User-Agent: " + ua + "\r\n");
        }
    }
}
