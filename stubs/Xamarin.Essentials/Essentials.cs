// Stand-in for Xamarin.Essentials: the members the app calls, answered by the stand-in phone.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        // The versionName of the installed package's manifest.
        public static string CurrentVersion =>
            (string)System.Xml.Linq.XDocument.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")).Root
                .Attribute(System.Xml.Linq.XName.Get("versionName", "http://schemas.android.com/apk/res/android"));
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
    }

    public static class DeviceDisplay
    {
        // The stand-in screen: 360x640 at density 3, in pixels as Android reports it.
        public static DisplayInfo MainDisplayInfo { get; set; } = new DisplayInfo(1080, 1920, 3);
    }

    public static class Launcher
    {
        // The phone would hand the address to another app; the stand-in prints it.
        public static Action<string> Opened { get; set; } = address => Console.WriteLine("OPEN: " + address);

        public static Task OpenAsync(string uri)
        {
            Opened(uri);
            return Task.CompletedTask;
        }

        public static Task OpenAsync(Uri uri) => OpenAsync(uri.OriginalString);
    }
}
