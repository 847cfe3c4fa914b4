/*
 * Modal about screen that shows the app version and lets the user close it or open a web page or a
 * feedback email through the system launcher.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace BoxMovies.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {

        public AboutPage()
        {
            InitializeComponent();

            // Runs after InitializeComponent, which creates labelVersionApp from the XAML.
            labelVersionApp.Text = "Версия " + Data.VersionApp();
        }

        private async void Close_Clicked(object sender, EventArgs args)
        {
            // Pops the modal stack, so this page must be shown modally.
            await Navigation.PopModalAsync();
        } 
        private async void Site_Tapped(object sender, EventArgs e)
        {
            await Launcher.OpenAsync("https://app-site.example/");
        }

        private async void Feedback_Tapped(object sender, EventArgs e)
        {
            await Launcher.OpenAsync("mailto:feedback@app-site.example");
        }
    }
}
