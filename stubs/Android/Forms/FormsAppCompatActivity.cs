// Stand-in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity and the renderer's Platform: the app's
// pages are shown full screen (the menu of a flyout page beside them), laid out at the screen size, marked
// platform-enabled, given Appearing/Disappearing and modal push/pop as Android does them, and the back key.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using Android.StandIn;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        AppPlatform platform;
        bool started;
        bool paused;

        internal AppPlatform Platform => platform;

        protected void LoadApplication(Application application)
        {
            if (!Forms.IsInitialized)
                throw new InvalidOperationException("Call Forms.Init (Activity, Bundle) before LoadApplication.");
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
            platform?.Dispose();
            platform = new AppPlatform(this, application);
            application.PropertyChanged += OnApplicationPropertyChanged;
            platform.SetMainPage(application.MainPage);
        }

        void OnApplicationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage))
                platform.SetMainPage(application.MainPage);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!started && application != null)
            {
                started = true;
                application.SendStart();
            }
        }

        /// <summary>
        /// Resume is sent here on the first OnResume after any pause. Xamarin.Forms' own activity
        /// sends it only when a stopped activity restarts, so a pause that never reaches OnStop
        /// also produces a resume in this stub.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            if (paused)
            {
                paused = false;
                application?.SendResume();
            }
        }

        /// <summary>
        /// Sleep is sent on every OnPause here. Xamarin.Forms' own activity sends sleep only once
        /// the activity goes on from pause to OnStop, so a screen that pauses the activity without
        /// stopping it also puts the app to sleep in this stub.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            paused = true;
            application?.SendSleep();
        }

        protected override void OnDestroy()
        {
            if (application != null) application.PropertyChanged -= OnApplicationPropertyChanged;
            platform?.Dispose();
            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            if (platform != null && platform.SendBackButtonPressed()) return;
            base.OnBackPressed();
        }
    }

    // The renderer's Platform: the global navigation (modal pages) and the screen's pages.
    sealed class AppPlatform : INavigation, IDisposable
    {
        const double NavigationBarHeight = 56;

        readonly FormsAppCompatActivity activity;
        readonly Application application;
        readonly List<Page> modals = new List<Page>();
        readonly Screen screen;
        readonly HashSet<Page> attached = new HashSet<Page>();
        Page mainPage;
        bool disposed;

        public AppPlatform(FormsAppCompatActivity activity, Application application)
        {
            this.activity = activity;
            this.application = application;
            application.NavigationProxy.Inner = this;
            screen = new Screen(this);
            Dialogs.Subscribe(this);
            Looper.MainLooper.AddIdleHandler(LayoutPass);
        }

        public Page MainPage => mainPage;

        public IReadOnlyList<Page> Modals => modals;

        // The page on top: the top modal page, else the main page.
        public Page CurrentPage => modals.LastOrDefault() ?? mainPage;

        public void SetMainPage(Page page)
        {
            if (page == mainPage) return;
            var old = mainPage;
            if (old != null)
            {
                old.SendDisappearing();
                Detach(old);
            }
            // A new main page starts a new navigation: the modal pages go.
            foreach (var modal in modals) Detach(modal);
            modals.Clear();
            mainPage = page;
            if (page == null) return;
            Attach(page);
            Post(() =>
            {
                if (CurrentPage == page) Appear(page);
            });
        }

        // Each page's renderer sends Appearing when its view is attached: a flyout page's menu and detail
        // are attached with it (the closed drawer included); containers pass it on to their current page.
        static void Appear(Page page)
        {
            page.SendAppearing();
            if (page is FlyoutPage flyout)
            {
                if (flyout.Flyout != null) Appear(flyout.Flyout);
                if (flyout.Detail != null) Appear(flyout.Detail);
            }
        }

        public bool SendBackButtonPressed()
        {
            var page = CurrentPage;
            return page != null && page.SendBackButtonPressed();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Dialogs.Unsubscribe(this);
            if (Phone.Current?.Screen == screen) Phone.Current.Screen = null;
        }

        static void Post(Action action) => new Handler(Looper.MainLooper).Post(action);

        // Android lets a page change (push, pop) finish before the next page appears.
        static Task NextFrame()
        {
            var done = new TaskCompletionSource<bool>();
            Post(() => done.SetResult(true));
            return done.Task;
        }

        void Attach(Page page)
        {
            if (!attached.Add(page)) return;
            page.DescendantAdded += OnDescendantAdded;
            EnableTree(page);
            LayoutPage(page);
        }

        void Detach(Page page)
        {
            if (!attached.Remove(page)) return;
            page.DescendantAdded -= OnDescendantAdded;
        }

        void OnDescendantAdded(object sender, ElementEventArgs e) => EnableTree(e.Element);

        // Each element gets its "renderer": platform-enabled, focus requests answered, a flyout's back key.
        public void EnableTree(Element root)
        {
            foreach (var element in new[] { root }.Concat(root.Descendants()))
                Enable(element);
        }

        readonly System.Runtime.CompilerServices.ConditionalWeakTable<Element, object> enabled = new System.Runtime.CompilerServices.ConditionalWeakTable<Element, object>();

        void Enable(Element element)
        {
            if (enabled.TryGetValue(element, out _)) return;
            enabled.Add(element, null);
            if (element is VisualElement visual)
            {
                visual.IsPlatformEnabled = true;
                visual.FocusChangeRequested += (sender, args) =>
                {
                    screen.SetFocus(visual, args.Focus);
                    args.Result = true;
                };
            }
            if (element is WebView web) WebViews.Attach(web);
            if (element is FlyoutPage flyout)
            {
                ((IFlyoutPageController)flyout).BackButtonPressed += (sender, args) =>
                {
                    if (flyout.IsPresented && !((IFlyoutPageController)flyout).ShouldShowSplitMode)
                    {
                        flyout.IsPresented = false;
                        args.Handled = true;
                    }
                };
            }
            if (element is NavigationPage navigation)
            {
                var controller = (INavigationPageController)navigation;
                controller.PushRequested += (s, e) => OnNavigation(navigation, e, controller.Pages.Reverse().SkipWhile(p => p != e.Page).Skip(1).FirstOrDefault());
                controller.PopRequested += (s, e) => OnNavigation(navigation, e, e.Page);
                controller.PopToRootRequested += (s, e) => OnNavigation(navigation, e, navigation.CurrentPage);
                navigation.Pushed += (s, e) => OnNavigated(navigation);
                navigation.Popped += (s, e) => OnNavigated(navigation);
                navigation.PoppedToRoot += (s, e) => OnNavigated(navigation);
            }
        }

        // NavigationPageRenderer: the page going away disappears, the new one appears when the switch is done.
        void OnNavigation(NavigationPage navigation, NavigationRequestedEventArgs e, Page leaving)
        {
            if (IsShown(navigation)) leaving?.SendDisappearing();
            e.Task = Switch();
            async Task<bool> Switch()
            {
                await NextFrame();
                return true;
            }
        }

        void OnNavigated(NavigationPage navigation)
        {
            LayoutPage(navigation);
            if (IsShown(navigation)) navigation.CurrentPage?.SendAppearing();
        }

        bool IsShown(Element element)
        {
            for (var e = element; e != null; e = e.Parent)
                if (e is Page page && (page == CurrentPage)) return true;
            return false;
        }

        // Lays a page out over the whole screen; a flyout's menu gets the drawer's width, a navigation
        // page's current page sits under the navigation bar when it has one.
        public void LayoutPage(Page page)
        {
            var screenRect = new Rectangle(0, 0, Phone.ScreenWidth, Phone.ScreenHeight);
            if (page.Parent is Application || page == mainPage || modals.Contains(page))
            {
                if (page.Bounds != screenRect) page.Layout(screenRect);
            }
            LayoutChildren(page);
        }

        void LayoutChildren(Page page)
        {
            switch (page)
            {
                case FlyoutPage flyout:
                    {
                        var controller = (IFlyoutPageController)flyout;
                        var width = page.Width > 0 ? page.Width : Phone.ScreenWidth;
                        var height = page.Height > 0 ? page.Height : Phone.ScreenHeight;
                        var flyoutBounds = new Rectangle(0, 0, Math.Min(width - 56, 320), height);
                        var detailBounds = new Rectangle(0, 0, width, height);
                        if (controller.FlyoutBounds != flyoutBounds || controller.DetailBounds != detailBounds)
                        {
                            controller.FlyoutBounds = flyoutBounds;
                            controller.DetailBounds = detailBounds;
                            page.ForceLayout();
                        }
                        if (flyout.Flyout != null) LayoutChildren(flyout.Flyout);
                        if (flyout.Detail != null) LayoutChildren(flyout.Detail);
                        break;
                    }
                case NavigationPage navigation:
                    {
                        var current = navigation.CurrentPage;
                        var bar = current != null && NavigationPage.GetHasNavigationBar(current) ? NavigationBarHeight : 0;
                        var area = new Rectangle(0, bar, Math.Max(0, navigation.Width), Math.Max(0, navigation.Height - bar));
                        var controller = (IPageController)navigation;
                        if (navigation.Width > 0 && controller.ContainerArea != area) controller.ContainerArea = area;
                        if (current != null) LayoutChildren(current);
                        break;
                    }
                case MultiPage<Page> multi:
                    if (multi.CurrentPage != null) LayoutChildren(multi.CurrentPage);
                    break;
            }
        }

        // When the app has nothing left to do, the pages on screen get their layout (as Android's layout pass).
        void LayoutPass()
        {
            if (disposed) return;
            if (Phone.Current != null && Phone.Current.Screen != screen) Phone.Current.Screen = screen;
            foreach (var page in attached.ToList())
                LayoutPage(page);
        }

        // INavigation: the global navigation is modal only on Android.
        public IReadOnlyList<Page> ModalStack => modals.ToList();

        public IReadOnlyList<Page> NavigationStack => new List<Page>();

        public async Task PushModalAsync(Page modal, bool animated)
        {
            CurrentPage?.SendDisappearing();
            modals.Add(modal);
            Attach(modal);
            await NextFrame();
            if (CurrentPage == modal) modal.SendAppearing();
        }

        public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);

        public async Task<Page> PopModalAsync(bool animated)
        {
            var modal = modals.LastOrDefault();
            if (modal == null) throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
            modals.Remove(modal);
            modal.SendDisappearing();
            Detach(modal);
            await NextFrame();
            CurrentPage?.SendAppearing();
            return modal;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        public void InsertPageBefore(Page page, Page before) =>
            throw new InvalidOperationException("InsertPageBefore is not supported globally on Android, please use a NavigationPage.");

        public Task<Page> PopAsync() => PopAsync(true);

        public Task<Page> PopAsync(bool animated) =>
            throw new InvalidOperationException("PopAsync is not supported globally on Android, please use a NavigationPage.");

        public Task PopToRootAsync() => PopToRootAsync(true);

        public Task PopToRootAsync(bool animated) =>
            throw new InvalidOperationException("PopToRootAsync is not supported globally on Android, please use a NavigationPage.");

        public Task PushAsync(Page root) => PushAsync(root, true);

        public Task PushAsync(Page root, bool animated) =>
            throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");

        public void RemovePage(Page page) =>
            throw new InvalidOperationException("RemovePage is not supported globally on Android, please use a NavigationPage.");
    }
}
