/*
 * Settings screen for film loading: the constructor copies SettingApp values into two entries and
 * a switch, and each control's change handler writes the edited value straight back to SettingApp,
 * so changes apply without a save step.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Text.RegularExpressions;
using System;

namespace BoxMovies.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingLoadFilmPage : ContentPage
    {
        public SettingLoadFilmPage()
        {
            InitializeComponent();
            // Hides the navigation bar, so the page is left through Close_Tapped, which pops it as
            // a modal.
            this.SetValue(NavigationPage.HasNavigationBarProperty, false);

            enCountFrames.Text = SettingApp.CountAutoImage.ToString();
            swActors.IsToggled = SettingApp.loadAllActors;
            enCountActors.Text = SettingApp.loadAllActors_count.ToString();
        }

        private async void Close_Tapped(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        private void enCountFrames_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps only digits and dots, e.g. "12a" becomes "12"; a kept dot makes
            // Convert.ToInt32 throw, so "1.5" leaves the setting unchanged.
            enCountFrames.Text = Regex.Replace(enCountFrames.Text, "[^0-9.]", "").Trim();
            if (String.IsNullOrEmpty(enCountFrames.Text))
                return;
            try
            {
                SettingApp.CountAutoImage = Convert.ToInt32(enCountFrames.Text);
            }
            catch
            {

            }
        }
        private void enCountActors_TextChanged(object sender, TextChangedEventArgs e)
        {
            enCountActors.Text = Regex.Replace(enCountActors.Text, "[^0-9.]", "").Trim();
            // Empty text keeps the previous count; non-integer or overflowing text is rejected by
            // the swallowed exception below.
            if (String.IsNullOrEmpty(enCountActors.Text))
                return;
            try
            {
                SettingApp.loadAllActors_count = Convert.ToInt32(enCountActors.Text);
            }
            catch
            {

            }
        }

        private void swActors_Toggled(object sender, ToggledEventArgs e)
        {
            SettingApp.loadAllActors = swActors.IsToggled;
        }
    }
}
