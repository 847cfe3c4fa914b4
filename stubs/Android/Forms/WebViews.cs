// The WebView on the stand-in screen: it shows the address it was given.
namespace Xamarin.Forms.Platform.Android
{
    sealed partial class Screen
    {
        static string WebAddress(WebView web) => (web.Source as UrlWebViewSource)?.Url ?? (web.Source is HtmlWebViewSource ? "(html)" : "");
    }
}
