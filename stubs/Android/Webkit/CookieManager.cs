// Stand-in for Android.Webkit.CookieManager: the device WebView's cookie store, keyed by host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Webkit
{
    public class CookieManager
    {
        public static CookieManager Instance { get; } = new CookieManager();

        readonly Dictionary<string, Dictionary<string, string>> hosts = new Dictionary<string, Dictionary<string, string>>();

        // One "name=value" cookie, as a Set-Cookie header gives it (attributes after ';' are dropped).
        public void SetCookie(string url, string value)
        {
            var pair = value.Split(';')[0].Split(new[] { '=' }, 2);
            if (pair.Length < 2) return;
            lock (hosts)
            {
                var host = new Uri(url).Host;
                if (!hosts.TryGetValue(host, out var jar)) hosts[host] = jar = new Dictionary<string, string>();
                jar[pair[0].Trim()] = pair[1].Trim();
            }
        }

        // "name=value; name=value" for the url's host and its parent domains, or null when there is none.
        public string GetCookie(string url)
        {
            var host = new Uri(url).Host;
            lock (hosts)
            {
                var found = hosts.Where(h => host == h.Key || host.EndsWith("." + h.Key.TrimStart('.')))
                    .SelectMany(h => h.Value).Select(c => c.Key + "=" + c.Value).ToList();
                return found.Count == 0 ? null : string.Join("; ", found);
            }
        }

        public void RemoveAllCookie()
        {
            lock (hosts) hosts.Clear();
        }
    }
}
