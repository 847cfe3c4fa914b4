// The WebView on the stand-in screen: it loads its address over the network as the phone's browser does
// (through the proxy the environment names, keeping cookies in Android.Webkit.CookieManager, following
// redirects), raises Navigating/Navigated, and shows the address and the links of the loaded page;
// tapping a link's text follows it. No scripts, no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Webkit;

namespace Xamarin.Forms.Platform.Android
{
    static class WebViews
    {
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });
        static readonly ConditionalWeakTable<WebView, Browser> browsers = new ConditionalWeakTable<WebView, Browser>();

        public sealed class Browser
        {
            public string Url = "";
            public List<(string text, string href)> Links = new List<(string, string)>();
            public int Generation;
        }

        public static Browser Of(WebView web) => browsers.GetValue(web, _ => new Browser());

        public static void Attach(WebView web)
        {
            web.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == WebView.SourceProperty.PropertyName) Load(web);
            };
            if (web.Source != null) Load(web);
        }

        static void Load(WebView web)
        {
            var browser = Of(web);
            browser.Generation++;
            switch (web.Source)
            {
                case UrlWebViewSource url when !string.IsNullOrEmpty(url.Url):
                    _ = Navigate(web, url.Url, false);
                    break;
                case HtmlWebViewSource html:
                    browser.Url = html.BaseUrl ?? "";
                    browser.Links = Links(html.Html ?? "");
                    break;
                default:
                    browser.Url = "";
                    browser.Links = new List<(string, string)>();
                    break;
            }
        }

        // A tap on a link: the page may cancel it in Navigating.
        public static void Follow(WebView web, string href)
        {
            var browser = Of(web);
            string url;
            try
            {
                url = new Uri(new Uri(browser.Url), WebUtility.HtmlDecode(href)).AbsoluteUri;
            }
            catch (UriFormatException)
            {
                return;
            }
            browser.Generation++;
            _ = Navigate(web, url, true);
        }

        static async Task Navigate(WebView web, string url, bool byUser)
        {
            var browser = Of(web);
            int generation = browser.Generation;
            var controller = (IWebViewController)web;
            var source = new UrlWebViewSource { Url = url };
            if (byUser)
            {
                var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, url);
                controller.SendNavigating(navigating);
                if (navigating.Cancel) return;
            }
            var result = WebNavigationResult.Success;
            string html = "";
            try
            {
                SyncCookies(web, url);
                for (int hop = 0; ; hop++)
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (Linux; Android 9; Phone) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/74.0 Mobile Safari/537.36");
                        var cookie = CookieManager.Instance.GetCookie(url);
                        if (!string.IsNullOrEmpty(cookie)) request.Headers.TryAddWithoutValidation("Cookie", cookie);
                        using (var response = await http.SendAsync(request))
                        {
                            if (response.Headers.TryGetValues("Set-Cookie", out var setCookies))
                                foreach (var set in setCookies) CookieManager.Instance.SetCookie(url, set);
                            var status = (int)response.StatusCode;
                            // At most ten redirects are followed here, after which the 3xx
                            // response ends the load and is reported as a failure; Chromium, which
                            // backs Android's WebView, follows up to twenty.
                            if (status >= 300 && status < 400 && response.Headers.Location != null && hop < 10)
                            {
                                url = new Uri(new Uri(url), response.Headers.Location).AbsoluteUri;
                                continue;
                            }
                            if (!response.IsSuccessStatusCode) result = WebNavigationResult.Failure;
                            var bytes = await response.Content.ReadAsByteArrayAsync();
                            // Only the Content-Type header's charset is read here, so a charset
                            // named only in the page's meta tag is ignored and UTF-8 is used,
                            // whereas a browser honours the meta tag.
                            var charset = response.Content.Headers.ContentType?.CharSet;
                            System.Text.Encoding encoding;
                            try { encoding = string.IsNullOrEmpty(charset) ? System.Text.Encoding.UTF8 : System.Text.Encoding.GetEncoding(charset.Trim('"')); }
                            catch (ArgumentException) { encoding = System.Text.Encoding.UTF8; }
                            html = encoding.GetString(bytes);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is UriFormatException)
            {
                result = WebNavigationResult.Failure;
            }
            if (generation != browser.Generation) return;
            browser.Url = url;
            browser.Links = Links(html);
            controller.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url, result));
        }

        // Forms' renderer copies the WebView's Cookies container into the device's store before loading.
        static void SyncCookies(WebView web, string url)
        {
            if (web.Cookies == null) return;
            foreach (Cookie cookie in web.Cookies.GetCookies(new Uri(url)))
                CookieManager.Instance.SetCookie(url, cookie.Name + "=" + cookie.Value);
        }

        static List<(string, string)> Links(string html) =>
            Regex.Matches(html, "<a\\s[^>]*?href\\s*=\\s*[\"']([^\"']*)[\"'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                .Cast<Match>()
                .Select(m => (WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<[^>]*>", " ")).Trim(), m.Groups[1].Value))
                .Select(l => (Regex.Replace(l.Item1, "\\s+", " "), l.Item2))
                .Where(l => l.Item1.Length > 0)
                .ToList();
    }

    sealed partial class Screen
    {
        static string WebAddress(WebView web) => WebViews.Of(web).Url;
    }
}
