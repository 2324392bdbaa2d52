// Stand-in for GeckoFX's GeckoPreferences: the user preferences that the browser control reads
// ("general.useragent.override" becomes the User-Agent of its navigations).
using System.Collections.Generic;

namespace Gecko
{
    public class GeckoPreferences
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static GeckoPreferences User { get; } = new GeckoPreferences();

        public object this[string name]
        {
            get { return values.TryGetValue(name, out var v) ? v : null; }
            set { values[name] = value; }
        }
    }
}
