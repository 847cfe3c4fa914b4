/*
 * Lets the user pick the sort field and flip the sort direction, keeping both choices in
 * SettingApp. Each time the page appears, it marks the stored field and shows the stored
 * direction. A tap that changes a setting updates the marks, saves the settings, closes this modal
 * page and then asks DetailPage.Instance to re-sort its films.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BoxMovies.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SortPage : ContentPage
    {
        public SortPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
        }

        private async void Cancel_Tapped(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            // The marks are rebuilt from SettingApp on every appearance, not only when the page is
            // created, so they match the stored settings whenever the page is shown.
            ShowSelectSort(SettingApp.Sort);
            ShowSortASC_DESC(SettingApp.SortASC_DESC);
        }

        void ShowSelectSort(string sortField)
        {
            // Every mark is hidden before one is shown, so at most one field is marked; an unknown
            // field value leaves all of them hidden.
            NameCheck.Opacity     = AltNameCheck.Opacity      = YearCheck.Opacity         = DateAddCheck.Opacity      = IDMbCheck.Opacity         = KinoCheck.Opacity = 0;
            switch (sortField)
            {
                case "Name":        NameCheck.Opacity        = 1; break;
                case "AltName":     AltNameCheck.Opacity     = 1; break;
                case "Year":        YearCheck.Opacity        = 1; break;
                case "DateAdd":     DateAddCheck.Opacity     = 1; break;
                case "IMDb":        IDMbCheck.Opacity        = 1; break;
                case "Kinopoisk":   KinoCheck.Opacity        = 1; break;
            }
        }

        private void Name_Tapped(object sender, EventArgs e) { SelectSort("Name"); }
        
        private void AltName_Tapped(object sender, EventArgs e) { SelectSort("AltName"); }
        
        private void Year_Tapped(object sender, EventArgs e) { SelectSort("Year"); }
        
        private void DateAdd_Tapped(object sender, EventArgs e) { SelectSort("DateAdd"); }

        private void IMDb_Tapped(object sender, EventArgs e) { SelectSort("IMDb"); }

        private void Kinopoisk_Tapped(object sender, EventArgs e) { SelectSort("Kinopoisk"); }

        private async void sortASC_DESC_Tapped(object sender, EventArgs e)
        {
            // Only "ASC" and "DESC" are swapped; any other stored value stays as it is, yet the
            // settings are still saved and the page still closes.
            switch (SettingApp.SortASC_DESC)
            {
                case "ASC": SettingApp.SortASC_DESC = "DESC"; break;
                case "DESC": SettingApp.SortASC_DESC = "ASC"; break;
            }
            ShowSortASC_DESC(SettingApp.SortASC_DESC);
            await SaveAndCloseAsync();
        }

        void ShowSortASC_DESC(string direction)
        {
            // A value other than the two cases leaves the icon and text as they were.
            switch (direction)
            {
                case "ASC":
                    sortIcon.Text = "\uf884";
                    sortText.Text = "По возрастанию";
                    break;
                case "DESC":
                    sortIcon.Text = "\uf160";
                    sortText.Text = "По убыванию";
                    break;
            }
        }

        async void SelectSort(string sortField)
        {
            // Tapping the field that is already selected does nothing: nothing is saved and the
            // page stays open.
            if (SettingApp.Sort != sortField)
            {
                SettingApp.Sort = sortField;
                ShowSelectSort(SettingApp.Sort);
                await SaveAndCloseAsync();
            }
        }

        async System.Threading.Tasks.Task SaveAndCloseAsync()
        {
            SettingApp.Save();
            await Navigation.PopModalAsync();
            // This runs only after the modal pop has finished and after Save, so the re-sort
            // happens once the page is closed and the settings are stored.
            DetailPage.Instance.SortFilms();
        }
    }
}
