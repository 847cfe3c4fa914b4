/*
 * Handles the settings screen's tiles: each tap flashes the tapped BoxView and opens a modal page,
 * either the base settings, the film-load settings, or CGDAPage with a per-tile index. The base
 * and category pages open only when the file at SettingApp.ActiveBasePath exists. Each target page
 * has a flag on this page, set by its Appearing event and cleared by its Disappearing event, which
 * is checked before pushing.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO;
using BoxMovies.Settings;

namespace BoxMovies.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Each flag is true only while its modal page is showing, so a repeated tap during that
        /// time does not push a second copy.
        /// </summary>
        bool openBasePage = false;
        bool openLoadPage = false;
        bool openCGDAPage = false;
        public SettingsPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
        }

        async void Close_Tapped(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
        /// <summary>
        /// Callers do not await this, so the tile is set fully opaque and then fades to transparent
        /// over 500 ms while navigation proceeds.
        /// </summary>
        async void AnimateTap(BoxView bv)
        {
            bv.Opacity=1;
            await bv.FadeTo(0,500,Easing.CubicOut);
        }

        async void Base_Tapped(object sender, EventArgs e)
        {
            AnimateTap(sender as BoxView);
            // If the active base file is missing, a message is shown for 3000 ms and no page is
            // pushed.
            if (!File.Exists(SettingApp.ActiveBasePath))
            {
                DependencyService.Get<IOsAndroid>().ShowMessage("База не подключена!",3000);
                return;
            }
            var page = new SettingBasePage();
            page.Appearing += (a, b) => { openBasePage = true; };
            page.Disappearing += (a, b) => { openBasePage = false; };
            if (!openBasePage)
            {
                await Navigation.PushModalAsync(page);
            }
        }
        /// <summary>
        /// Unlike the base and category pages, this page opens without checking for the base file.
        /// </summary>
        async void Load_Tapped(object sender, EventArgs e)
        {
            AnimateTap(sender as BoxView);
            var page = new SettingLoadFilmPage();
            page.Appearing += (a, b) => { openLoadPage = true; };
            // Settings are saved every time this page closes.
            page.Disappearing += (a, b) => { openLoadPage = false; SettingApp.Save(); };
            if (!openLoadPage)
            {
                await Navigation.PushModalAsync(page);
            }
        }

        /// <summary>
        /// Serves all six category tiles, each passing its own index from 0 to 5 to CGDAPage.
        /// </summary>
        async void OpenCGDAPage(int index)
        {
            if (!File.Exists(SettingApp.ActiveBasePath))
            {
                DependencyService.Get<IOsAndroid>().ShowMessage("База не подключена!",3000);
                return;
            }
            var page = new CGDAPage(index);
            page.Appearing += (a, b) => { openCGDAPage = true; };
            page.Disappearing += (a, b) => { openCGDAPage = false; };
            if (!openCGDAPage)
            {
                await Navigation.PushModalAsync(page);
            }
        }

        void Country_Tapped(object sender, EventArgs e)
        {
            AnimateTap(sender as BoxView);
            OpenCGDAPage(0);
        }
        void Genres_Tapped(object sender, EventArgs e)
        {
            AnimateTap(sender as BoxView);
            OpenCGDAPage(1);
        }
        void Directed_Tapped(object sender, EventArgs e)
        {
            AnimateTap(sender as BoxView);
            OpenCGDAPage(2);
        }
        void Actors_Tapped(object sender, EventArgs e)
        {
            AnimateTap(sender as BoxView);
            OpenCGDAPage(3);
        }
        void Tags_Tapped(object sender, EventArgs e)
        {
            AnimateTap(sender as BoxView);
            OpenCGDAPage(4);
        }
        void Located_Tapped(object sender, EventArgs e)
        {
            AnimateTap(sender as BoxView);
            OpenCGDAPage(5);
        }

    }
}
