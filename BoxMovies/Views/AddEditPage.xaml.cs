/*
 * Builds a movie form that starts empty when adding and is filled from the database when editing;
 * the user can also fetch movie details from a site picked in a list. The constructor measures the
 * screen, restores the two site pickers from SettingTemp, fills the pickers, then clears the form.
 * To fetch details, ButtonLoadInfoFilm_Clicked opens SearchFilmSitePage as a modal page. When that
 * page disappears, LoadInfoFilm reads Data.UrlFilm, clears the form and starts a background loader
 * for the chosen site. The rating slider, the viewed flag and the favorite flag are each toggled
 * by taps, and ClearDataFilm resets all of them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace BoxMovies.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddEditPage : ContentPage
    {
        /// <summary>
        /// Hides the rating slider after 5000 ms without use; its Elapsed event runs on a
        /// thread-pool thread, not the UI thread.
        /// </summary>
        Timer timerRating;

        List<string> _year;
        List<string> _located;
        List<string> _quality;
        List<string> _resolution;

        /// <summary>
        /// Page width taken from MainPage at construction time, used only to work out the frame
        /// column width.
        /// </summary>
        double screenWidth;
        double density;

        /// <summary>
        /// Set to "edit" or "add" by the constructor; any other value leaves the title and button
        /// texts as the XAML defines them and skips clearing the form.
        /// </summary>
        string type;
        /// <summary>
        /// Keeps a second search page from being pushed while one is showing; Appearing sets it and
        /// Disappearing clears it.
        /// </summary>
        bool openSearchFilmSitePage;

        /// <summary>
        /// The viewed and favorite states are shown only through label colors; tapping flips them.
        /// </summary>
        bool view;
        bool fav;

        /// <summary>
        /// Static, so every instance of the page shares it; each ClearDataFilm replaces it with a
        /// new empty collection bound to cvFrames.
        /// </summary>
        public static ObservableCollection<Frame> frame { get; set; }

        List<string[]> dataSeries;

        string filmID;
        string urlCoverSmall;
        System.Net.WebClient client;
        string htmlFilm;

        public AddEditPage(string _type)
        {
            screenWidth = Application.Current.MainPage.Width;
            var mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
            density = mainDisplayInfo.Density;

            type = "";

            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            cvFrames.ItemTemplate = CreateThumbTemplate();


            // Must come after InitializeComponent, which creates the pickers; the
            // SelectedIndexChanged handlers then write the same values back.
            pSiteData.SelectedIndex = SettingTemp.SelectSiteAddEdit;
            pSiteFrame.SelectedIndex = SettingTemp.SelectSiteImgAddEdit;

            timerRating = new Timer();
            timerRating.Interval = 5000;
            timerRating.Elapsed += HideSliderRating;

            // Example: a width of 400 gives floor(3.33) = 3 columns, so frameWidth = 400/3 - 6 ≈
            // 127.3. A width under 120 gives 0 columns, which is forced to 1 to avoid dividing by
            // zero.
            double columns = Math.Floor(screenWidth / 120); // В одном фрейме не менее 120 px
            if (columns == 0)
                columns = 1;
            frameWidth = screenWidth / columns - (columns * 2);

            LoadFilterWord();   // Грузим фильтры

            type = _type;
            if (_type == "edit")
            {
                lbTitle.Text = "Редактирование фильма";
                btnAddSave.Text = "Сохранить";

                // Cleared first so that fields not set from the database stay blank.
                ClearDataFilm();
                LoadInfoFilmFromBase();
            }
            else if (_type == "add")
            {
                lbTitle.Text = "Добавление фильма";
                btnAddSave.Text = "Добавить";

                ClearDataFilm();
            }
        }


        public void LoadFilterWord()
        {
            // Only the Located table is read; the connection is disposed when the using block
            // ends.
            using (SQLiteConnection conn = new SQLiteConnection(SettingApp.ActiveBasePath, true))
            {
                // Годы выхода фильмов
                _year = new List<string>();
                DateTime d = DateTime.Now;
                // Years run from the current year down to 1900 inclusive, newest first.
                for (int Year = d.Year; Year > 1899; Year--)
                    _year.Add(Year.ToString());
                pickerYear.ItemsSource = _year;


                // Страна производитель
                _located = new List<string>();
                // Country names are sorted by Name before they are bound.
                foreach (var item in conn.Table<Located>().OrderBy(i => i.Name))
                    _located.Add(item.Name);
                pickerLocate.ItemsSource = _located;


                // Качество видео
                _quality = new List<string>();
                _quality.Add("Blu-Ray");
                _quality.Add("BDRemux");
                _quality.Add("HD DVD");
                _quality.Add("HD DVDRemux");
                _quality.Add("WEB-DL");
                _quality.Add("HDTV");
                _quality.Add("BDRip");
                _quality.Add("HD DVDRip");
                _quality.Add("WEB-DLRip");
                _quality.Add("HDTVRip");
                _quality.Add("HDRip");
                _quality.Add("DVD Custom");
                _quality.Add("DVD");
                _quality.Add("DVDRip");
                _quality.Add("PDTV и PDTVRip");
                _quality.Add("SATRip, DVBRip, DTVRip");
                _quality.Add("TVRip");
                _quality.Add("LDRip");
                _quality.Add("TC");
                _quality.Add("SCR (VHSScr) и DVDScr");
                _quality.Add("WP");
                _quality.Add("VHSRip");
                _quality.Add("TS");
                _quality.Add("CAMRip");
                // A picker index maps to a position in this fixed list.
                pickerQuality.ItemsSource = _quality;


                // Разрешение картинки
                _resolution = new List<string>();
                _resolution.Add("SD");
                _resolution.Add("HD");
                _resolution.Add("Full HD");
                _resolution.Add("2k QHD");
                _resolution.Add("4k UHD");
                _resolution.Add("8k UHD");
                pickerResolution.ItemsSource = _resolution;
            }
        }


        async void ClosePage_Tapped(System.Object sender, System.EventArgs e)
        {
            // Closes the modal page without saving anything.
            await Navigation.PopModalAsync();
        }


        private void pSiteData_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Saved so that the next AddEditPage opens with the same site selected.
            SettingTemp.SelectSiteAddEdit = pSiteData.SelectedIndex;
        }

        private void pSiteFrame_SelectedIndexChanged(object sender, EventArgs e)
        {
            SettingTemp.SelectSiteImgAddEdit = pSiteFrame.SelectedIndex;
        }

        async void ButtonLoadInfoFilm_Clicked(object sender, EventArgs e)
        {
            bvName.IsVisible = false;
            // A missing site or an empty title stops here, before any search page is opened.
            if (pSiteData.SelectedIndex < 0)    // Если сайт не выбран
                return;

            if (string.IsNullOrEmpty(enName.Text)) // Если не указано название фильма
            {
                // The warning appears at half opacity and fades out over one second, then is
                // hidden again.
                bvName.Opacity = 0.5;
                bvName.IsVisible = true;
                await bvName.FadeTo(0, 1000, Easing.CubicInOut);
                bvName.IsVisible = false;
                return;
            }
            

            SearchFilmSitePage sfsp = new SearchFilmSitePage(pSiteData.SelectedItem.ToString(), enName.Text);

            sfsp.Appearing += (sender2, e2) => { openSearchFilmSitePage = true; };
            // A new search page is created on each click, so these handlers never pile up.
            // LoadInfoFilm returns at once on a null or empty URL, which leaves the form untouched
            // when no movie was chosen.
            sfsp.Disappearing += (sender2, e2) => 
            { 
                openSearchFilmSitePage = false;

                // Загрузка инфы о фильме
                LoadInfoFilm(Data.UrlFilm);
            };

            if (!openSearchFilmSitePage)
                await Navigation.PushModalAsync(sfsp);


            // После возврата из SearchFilmSitePage, грузим инфу о фильме
        }

        /// <summary>
        /// Turns off the progress indicator, which re-enables the save button. It also creates a
        /// new empty frames dictionary and frame collection, hides cvFrames and blanks every field.
        /// </summary>
        private void ClearDataFilm()
        {
            LoadProgress(false);

            framesDict = new Dictionary<string, byte[]>();    // Словарь для хранения относительных адресов кадров

            imgCover.ClearValue(WidthRequestProperty);
            imgCover.Source = ImageSource.FromFile("nocover.png");

            enName.Text = "";
            enAltName.Text = "";
            pickerYear.SelectedIndex = -1;
            dpDate.Date = DateTime.Now;

            view = false;
            ShowView(view);
            fav = false;
            ShowFav(fav);

            // Setting the value raises ValueChanged only if the value changes; the explicit
            // ShowRating call also covers a slider that was already at 0.
            slRating.Value = 0;
            ShowRating("0");

            enRatingK.Text = "";
            enUrlK.Text = "";
            enRatingI.Text = "";
            enUrlI.Text = "";

            enDuration.Text = "";
            enUrlTrailer.Text = "";

            enPremWorld.Text = "";
            enPremRu.Text = "";
            enBudget.Text = "";
            enSborWorld.Text = "";
            enSborUsa.Text = "";
            enSborRu.Text = "";
            pickerLocate.SelectedIndex = -1;
            pickerResolution.SelectedIndex = -1;
            pickerQuality.SelectedIndex = -1;

            enCountry.Text = "";
            enGenry.Text = "";
            enDirected.Text = "";
            enActors.Text = "";
            enTags.Text = "";
            enDesc.Text = "";

            CheckAllFrame.IsChecked = false;
            frame = new ObservableCollection<Frame>();
            cvFrames.BindingContext = frame;
            cvFrames.IsVisible = false;
        }

        void View_Tapped(System.Object sender, System.EventArgs e)
        {
            view = !view;
            ShowView(view);
        }

        private void ShowView(bool status)
        {
            if (status)
                lbView.TextColor = Color.FromHex("#7AAF2D");
            else
                lbView.TextColor = Color.Default;
        }

        void Fav_Tapped(System.Object sender, System.EventArgs e)
        {
            fav = !fav;
            ShowFav(fav);
        }

        private void ShowFav(bool status)
        {
            if (status)
                lbFav.TextColor = Color.FromHex("#C13D31");
            else
                lbFav.TextColor = Color.Default;
        }

        /// <summary>
        /// An empty string counts as "0". Zero greys the icon and hides the label; any other text
        /// colors the icon orange and shows the label.
        /// </summary>
        void ShowRating(string rating)
        {
            if (rating == "")
                rating = "0";
            if (rating == "0")
            {
                RatingIcon.TextColor = Color.Default;
                lbRating.IsVisible = false;
            }
            else
            {
                RatingIcon.TextColor = Color.FromHex("#FF9C02");
                lbRating.IsVisible = true;
            }

            lbRating.Text = rating;
        }

        void slRating_ValueChanged(System.Object sender, Xamarin.Forms.ValueChangedEventArgs e)
        {
            // Stopped so the slider isn't hidden mid-drag; DragCompleted starts the timer again.
            // Math.Round uses banker's rounding, so 7.5 shows "8" but 6.5 shows "6".
            timerRating.Stop();
            ShowRating(Math.Round(slRating.Value).ToString());
        }

        async void Rating_Tapped(System.Object sender, System.EventArgs e)
        {            
            // A TranslationX of 0 means the slider is showing; a tap then slides it right by the
            // width of bvRating and hides it.
            if (slRating.TranslationX == 0)
            {
                timerRating.Stop();
                double width = bvRating.Width;

                await slRating.TranslateTo(width, 0, 400, Easing.CubicInOut);
                slRating.IsVisible = false;
            }
            else
            {
                try {
                    // Sets the slider from the label text; text that fails to parse is ignored and
                    // the slider keeps its value.
                    int ratingCur = Convert.ToInt32(lbRating.Text);
                    slRating.Value = ratingCur;
                }
                catch { }
                
                slRating.IsVisible = true;
                await slRating.TranslateTo(0, 0, 400, Easing.CubicInOut);

                // Starts the countdown so the slider hides itself after 5 seconds with no input.
                timerRating.Start();
            }
        }

        async void HideSliderRating(System.Object sender, System.Timers.ElapsedEventArgs e)
        {
            if (slRating.TranslationX == 0)
            {
                double width = bvRating.Width;
                await slRating.TranslateTo(width, 0, 400, Easing.CubicInOut);

                // Elapsed runs off the UI thread, so the visibility change is sent to the main
                // thread.
                Device.BeginInvokeOnMainThread(() => 
                {
                    slRating.IsVisible = false;
                });
                // Without this the timer would keep firing every 5 seconds, since AutoReset is on
                // by default.
                timerRating.Stop();
            }
        }

        void slRating_DragCompleted(System.Object sender, System.EventArgs e)
        {
            timerRating.Start();
        }


        private void LoadProgress(bool status)
        {
            // True starts the spinner, disables the save button and shrinks the status text to 12;
            // false reverses all three, with font size 20.
            aiStatus.IsRunning = status;
            btnAddSave.IsEnabled = !status;

            if (aiStatus.IsRunning)
                lbStatus.FontSize = 12;
            else
                lbStatus.FontSize = 20;
        }

        private void LoadInfoFilm(string urlFilm)
        {
            if (string.IsNullOrEmpty(urlFilm))
                return;

            // The form is cleared before the new load, so fields the loader doesn't set stay
            // empty.
            ClearDataFilm();
            LoadProgress(true);


            // The loaders run through Task.Factory.StartNew and are not awaited, so this method
            // returns while loading is still going on. All three kinonews.ru entries share one
            // loader.
            switch (pSiteData.SelectedItem.ToString())
            {
                case "kinopoisk.ru":
                    Task.Factory.StartNew(() => LoadInfoFilmFromKinopoisk(urlFilm));
                    break;

                case "imdb.com":
                    Task.Factory.StartNew(() => LoadInfoFilmFromImdb(urlFilm));
                    break;

                case "kinonews.ru":
                case "kinonews.ru (кадры)":
                case "kinonews.ru (постеры)":
                    Task.Factory.StartNew(() => LoadInfoFilmFromKinoNews(urlFilm));
                    break;
                    
                case "kinorium.com":
                    Task.Factory.StartNew(() => LoadInfoFilmFromKinorium(urlFilm));
                    break;
            }
        }

    }
}
