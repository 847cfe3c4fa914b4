// Stand-in for Xamarin.Forms.Forms of the Android renderer: Init sets up the platform services (main
// thread, timers, ticker, native sizes), the device info of the stand-in screen and the system resources,
// and registers the app's assemblies so DependencyService finds the head's implementations.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.StandIn;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Init(activity, bundle, Assembly.GetCallingAssembly());
        }

        public static void Init(Context activity, Bundle bundle, Assembly resourceAssembly)
        {
            Context = activity;
            if (!IsInitialized)
            {
                Device.PlatformServices = new AndroidPlatformServices();
                Device.Info = new AndroidDeviceInfo();
                // Always a phone laid out left to right in this stub; the Android renderer picks
                // Tablet on wide screens and follows the device's layout direction.
                Device.SetIdiom(TargetIdiom.Phone);
                Device.SetFlowDirection(FlowDirection.LeftToRight);
                DependencyService.Register<ISystemResourcesProvider, ResourcesProvider>();
                // Scans the loaded assemblies (the head's among them) for [assembly: Dependency] and the like.
                Registrar.RegisterAll(new[] { typeof(ExportFontAttribute) });
            }
            // A new start of the app (a new phone in the same process) gets a ticker of its own.
            Ticker.SetDefault(null);
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    sealed class AndroidPlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        public bool IsInvokeRequired => Looper.MyLooper() != Looper.MainLooper;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always Light in this stub; Android reports Dark when the system's night mode is on.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => new Handler(Looper.MainLooper).Post(action);

        public Ticker CreateTicker() => new AndroidTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Default:
                    return typeof(Label).IsAssignableFrom(targetElementType) || typeof(Button).IsAssignableFrom(targetElementType) ? 14 : 18;
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: throw new ArgumentOutOfRangeException(nameof(size));
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorage();

        /// <summary>
        /// Only prints the address in this stub; Android starts an activity to view it.
        /// </summary>
        public void OpenUriAction(Uri uri) => Phone.Current?.Print("OPEN: " + uri.OriginalString);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var handler = new Handler(Looper.MainLooper);
            long ms = Math.Max(1, (long)interval.TotalMilliseconds);
            void Tick()
            {
                if (callback()) handler.PostDelayed(Tick, ms);
            }
            handler.PostDelayed(Tick, ms);
        }

        public void QuitApplication() => Phone.Current?.Activity?.Finish();

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            NativeSizes.Measure(view, widthConstraint, heightConstraint);
    }

    // The stand-in screen: 360x640 dp at density 3.
    sealed class AndroidDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(Phone.ScreenWidth * Phone.Density, Phone.ScreenHeight * Phone.Density);

        public override Size ScaledScreenSize => new Size(Phone.ScreenWidth, Phone.ScreenHeight);

        public override double ScalingFactor => Phone.Density;
    }

    // Animation frames. They are run back to back, 16 ms of animation time each, so an animation ends
    // as soon as the app has nothing else to do; one that goes on for more than 10 s of animation time
    // (an endless one) goes on in real time and no longer keeps the app from being idle.
    sealed class AndroidTicker : Ticker
    {
        const int Frame = 16;
        const int FastFrames = 10000 / Frame;
        readonly Handler handler = new Handler(Looper.MainLooper);
        volatile bool enabled;
        int frames;
        int generation;

        public AndroidTicker()
        {
            Phone.Current?.AddBusyCheck(() => enabled && Volatile.Read(ref frames) < FastFrames);
        }

        protected override void EnableTimer()
        {
            if (enabled) return;
            enabled = true;
            frames = 0;
            int current = ++generation;
            void Tick()
            {
                if (!enabled || current != generation) return;
                SendSignals(Frame);
                frames++;
                if (enabled && current == generation)
                {
                    if (frames < FastFrames) handler.Post(Tick);
                    else handler.PostDelayed(Tick, Frame);
                }
            }
            handler.Post(Tick);
        }

        protected override void DisableTimer()
        {
            enabled = false;
        }
    }

    // Device.Styles' keys, as the Android renderer provides them.
    sealed class ResourcesProvider : ISystemResourcesProvider
    {
        ResourceDictionary dictionary;

        public IResourceDictionary GetSystemResources()
        {
            if (dictionary != null) return dictionary;
            dictionary = new ResourceDictionary();
            void Add(string key, double size, FontAttributes attributes = FontAttributes.None)
            {
                var style = new Style(typeof(Label));
                style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = size });
                style.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = attributes });
                dictionary[key] = style;
            }
            Add(Device.Styles.TitleStyleKey, 24);
            Add(Device.Styles.SubtitleStyleKey, 16);
            Add(Device.Styles.BodyStyleKey, 16);
            Add(Device.Styles.CaptionStyleKey, 12);
            Add(Device.Styles.ListItemTextStyleKey, 16);
            Add(Device.Styles.ListItemDetailTextStyleKey, 14);
            return dictionary;
        }
    }

    // Application.Properties are kept in the app's private files, as on the device.
    sealed class IsolatedStorage : IIsolatedStorageFile
    {
        static string Full(string path) =>
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), ".isolated", path);

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Full(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }
}
