// Stand-in for Xamarin.Essentials: the members the app calls, answered by the stand-in phone.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        // The version of the app's own assembly, as the phone reads it from the package.
        public static string CurrentVersion =>
            (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0)).ToString(3);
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
