using System;
using System.IO;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BoxMovies.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterPage : ContentPage
    {
        /// <summary>
        /// Holds the most recently constructed page, so other code can reach this drawer's labels
        /// without a reference to it; it stays null until the constructor runs.
        /// </summary>
        public static MasterPage Instance;
        public MasterPage()
        {
            InitializeComponent();
            // Assigned after InitializeComponent so that Instance never exposes a page whose
            // labels are not yet created.
            Instance = this;
           
        }       
        public void ShowInfoBase()
        {
            // When the active base file is missing, both labels keep their previous text rather
            // than being cleared.
            if (File.Exists(SettingApp.ActiveBasePath))
            {
                // Strips every ".bm3" occurrence from the file name, so "movies.bm3" is shown as
                // "movies", next to the file size formatted by Data.NumToStringFormat.
                var baseName = Path.GetFileName(SettingApp.ActiveBasePath).Replace(".bm3", "");
                Instance.infoOpenBase.Text = string.Format("{0} / {1}", baseName, Data.NumToStringFormat(new FileInfo(SettingApp.ActiveBasePath).Length));

                // The film count is refreshed only once DetailPage has loaded films; otherwise the
                // old count stays.
                if (DetailPage.films != null)
                    Instance.infoCountFilms.Text = DetailPage.films.Count().ToString();
            }
        }

        private async void OpenBase_Clicked(object sender, EventArgs e)
        {
            // Opens the picker only when the permission check returns true; otherwise the drawer
            // stays open and nothing happens.
            if (DependencyService.Get<IOsAndroid>().GetPermissions())
            {
                (Application.Current.MainPage as MasterDetailPage).IsPresented = false;

                await Navigation.PushModalAsync(new SelectBasePage());
            }
        }

        private async void OpenAbout_Clicked(object sender, EventArgs e)
        {
            (Application.Current.MainPage as MasterDetailPage).IsPresented = false;
            await Navigation.PushModalAsync(new AboutPage());
        }

        private async void pcVersion_Clicked(object sender, EventArgs e)
        {
            await Launcher.OpenAsync(new Uri("https://boxmovies.example/"));
        }

        private async void NewBase_Clicked(object sender, EventArgs e)
        {
            // Relies on MainPage.Instance already being set, and leaves the drawer open.
            await MainPage.Instance.CreateBase();
        }

        private void SharedBase_Tapped(object sender, EventArgs e)
        {

            (Application.Current.MainPage as MasterDetailPage).IsPresented = false;
        }

        private async void Settings_Tapped(object sender, EventArgs e)
        {
            (Application.Current.MainPage as MasterDetailPage).IsPresented = false;
            await Navigation.PushModalAsync(new SettingsPage());
        }

        private void Buy_Clicked(object sender, EventArgs e)
        {
            (Application.Current.MainPage as MasterDetailPage).IsPresented = false;
        }
    }
}
