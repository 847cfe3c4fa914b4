/*
 * Shows the film list of the active SQLite base and lets the user search, filter, sort and open
 * films. ShowListFilms opens the base file read-only, fills the filter pickers, copies the
 * category and link tables into static collections, builds one Film per Movies row and hands the
 * list to SortFilms, which reorders it and then calls Filter. ResetFilter and FilterSelect set the
 * filter controls, and the search panel slides in and out over the main grid. Taps open modal
 * pages, each guarded by a flag that its Appearing and Disappearing events set and clear.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using SQLite;
using System.Timers;
using Xamarin.Forms.Xaml;
using System.Threading;

namespace BoxMovies.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DetailPage : ContentPage
    {
        /// <summary>
        /// Static handle to the most recently constructed page, assigned in the constructor so
        /// other classes can reach it.
        /// </summary>
        public static DetailPage Instance;
        /// <summary>
        /// Five-second System.Timers.Timer. Its Elapsed event runs on a thread-pool thread, not the
        /// UI thread, and the constructor only wires it up without starting it.
        /// </summary>
        System.Timers.Timer timerScrollButton;
        /// <summary>
        /// True while an add/edit page is on screen. It is set and cleared from that page's
        /// Appearing and Disappearing events.
        /// </summary>
        private bool openAddEditPage = false;
        /// <summary>
        /// Static and reset to 0 each time an add page appears.
        /// </summary>
        public static int lastAddID = 0;
        private bool openSortPage = false;
        private bool openInfoFilmPage = false;

        /// <summary>
        /// Set to true by FilterSelect immediately before it writes the matching search entry's
        /// text.
        /// </summary>
        public bool clickTag = false;
        public bool clickDirected = false;
        public bool clickActor = false;
        /// <summary>
        /// True only while ResetFilter is changing the filter controls, so it is set for exactly
        /// the period in which their change events fire from that method.
        /// </summary>
        bool stopFilter = false;
        private int lastRoundedRating = 0;

        Entry eFilterCompact;

        Double FilterHeight = 0.0;
        public DetailPage()
        {
            // InitializeComponent must run first because every named control used below is created
            // by it.
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            Instance = this;

            gridScrollUp.IsVisible = false;
            // AutoReset is left at its default of true, so once started the timer would raise
            // Elapsed every 5000 ms.
            timerScrollButton = new System.Timers.Timer(5000);
            timerScrollButton.Elapsed += HideScrollButton;

            // The item template is assigned before ShowListFilms loads any data.
            listView_films.ItemTemplate = CreateFilmTemplate();
            // The reset runs before ShowListFilms assigns the pickers' ItemsSource, so every
            // picker starts with index -1.
            ResetFilter();
            ShowListFilms();
        }

        /// <summary>
        /// Full film list in the current sort order. SortFilms replaces it with a new collection
        /// instead of reordering it in place.
        /// </summary>
        public static ObservableCollection<Film> films { get; set; }

        public static ObservableCollection<ActorsData> dbActors { get; set; }
        public static ObservableCollection<WordData> dbCountries { get; set; }
        public static ObservableCollection<WordData> dbDirected { get; set; }
        public static ObservableCollection<WordData> dbGenres { get; set; }
        public static ObservableCollection<WordData> dbTags { get; set; }

        public static ObservableCollection<WordData> dbLocated { get; set; }

        public static ObservableCollection<LinkData> dbLinksActors { get; set; }
        public static ObservableCollection<LinkData> dbLinksCountries { get; set; }
        public static ObservableCollection<LinkData> dbLinksDirected { get; set; }
        public static ObservableCollection<LinkData> dbLinksGenres { get; set; }
        public static ObservableCollection<LinkData> dbLinksTags { get; set; }
        public static ObservableCollection<LinkData> dbLinksLocated { get; set; }

        /// <summary>
        /// Rebuilds every static word and link collection from the open connection, discarding the
        /// previous ones. ShowListFilms calls this before its film loop because that loop reads
        /// dbLinksLocated and dbLocated.
        /// </summary>
        public void loadCGDAtoCollection(SQLiteConnection db)
        {
            dbActors = new ObservableCollection<ActorsData>();
            foreach (var item in db.Table<Actors>())
            {
                ActorsData a = new ActorsData
                {
                    id = item.id,
                    Name = item.Name,
                    Unknown = item.Unknown
                };
                dbActors.Add(a);
            }

            dbCountries = new ObservableCollection<WordData>();
            foreach (var item in db.Table<Countries>())
            {
                WordData a = new WordData
                {
                    id = item.id,
                    Name = item.Name
                };
                dbCountries.Add(a);
            }

            dbDirected = new ObservableCollection<WordData>();
            foreach (var item in db.Table<Directed>())
            {
                WordData a = new WordData
                {
                    id = item.id,
                    Name = item.Name
                };
                dbDirected.Add(a);
            }

            dbGenres = new ObservableCollection<WordData>();
            foreach (var item in db.Table<Genres>())
            {
                WordData a = new WordData
                {
                    id = item.id,
                    Name = item.Name
                };
                dbGenres.Add(a);
            }

            dbTags = new ObservableCollection<WordData>();
            foreach (var item in db.Table<Tags>())
            {
                WordData a = new WordData
                {
                    id = item.id,
                    Name = item.Name
                };
                dbTags.Add(a);
            }

            dbLocated = new ObservableCollection<WordData>();
            foreach (var item in db.Table<Located>())
            {
                WordData a = new WordData
                {
                    id = item.id,
                    Name = item.Name 
                };
                dbLocated.Add(a);
            }

            dbLinksActors = new ObservableCollection<LinkData>();
            foreach (var item in db.Table<LinksActors>())
            {
                // In every link record, id holds the category row's id (here ActorsID) and FilmID
                // holds the film. For example, a row with ActorsID 7 and FilmID 3 links actor 7 to
                // film 3.
                LinkData a = new LinkData
                {
                    id = item.ActorsID,
                    FilmID = item.FilmID
                };
                dbLinksActors.Add(a);
            }

            dbLinksCountries = new ObservableCollection<LinkData>();
            foreach (var item in db.Table<LinksCountries>())
            {
                LinkData a = new LinkData
                {
                    id = item.CountriesID,
                    FilmID = item.FilmID
                };
                dbLinksCountries.Add(a);
            }

            dbLinksDirected = new ObservableCollection<LinkData>();
            foreach (var item in db.Table<LinksDirected>())
            {
                LinkData a = new LinkData
                {
                    id = item.DirectedID,
                    FilmID = item.FilmID
                };
                dbLinksDirected.Add(a);
            }

            dbLinksGenres = new ObservableCollection<LinkData>();
            foreach (var item in db.Table<LinksGenres>())
            {
                LinkData a = new LinkData
                {
                    id = item.GenresID,
                    FilmID = item.FilmID
                };
                dbLinksGenres.Add(a);
            }

            dbLinksTags = new ObservableCollection<LinkData>();
            foreach (var item in db.Table<LinksTags>())
            {
                LinkData a = new LinkData
                {
                    id = item.TagsID,
                    FilmID = item.FilmID
                };
                dbLinksTags.Add(a);
            }

            dbLinksLocated = new ObservableCollection<LinkData>();
            foreach (var item in db.Table<LinksLocated>())
            {
                LinkData a = new LinkData
                {
                    id = item.LocatedID,
                    FilmID = item.FilmID
                };
                dbLinksLocated.Add(a);
            }
        }

        /// <summary>
        /// Re-sorts and re-filters the whole list, then scrolls so the film with the given id is at
        /// the top without animation. If no film has that id, the scroll is skipped.
        /// </summary>
        public void AddAndSortFilms(int id)
        {
            SortFilms();
            var result = films.FirstOrDefault(i => i.Id == id);
            if (result != null)
            {
                listView_films.ScrollTo(result, ScrollToPosition.Start, false);
            }
        }

        /// <summary>
        /// Fills the six filter pickers. Each list starts with a placeholder entry at index 0, so
        /// the real values begin at index 1.
        /// </summary>
        public void LoadFilterWord(SQLiteConnection db)
        {
            // Перечень годов
            List<string> years = new List<string>();
            years.Add("Любой год");
            // Counts down from the current year Y to 1900 inclusive. The list therefore holds Y −
            // 1898 entries including the placeholder, with the newest year first.
            for (int i = DateTime.Now.Year; i > 1899; i--) { years.Add(i.ToString()); }
            pickerYear.ItemsSource = years;

            // Перечень расположения
            List<string> locate = new List<string>();
            locate.Add("Все расположения");
            // Location names are sorted by name and placed between the leading placeholder and a
            // trailing "no location" entry.
            foreach (var item in db.Table<Located>().OrderBy(i => i.Name))
            {
                locate.Add(item.Name);
            }
            locate.Add("Без расположения");
            pickerLocate.ItemsSource = locate;

            // Перечень качеств
            List<string> qualities = new List<string>();
            qualities.Add("Любое качество");
            // The quality and resolution lists are fixed literals, not read from the base, so they
            // stay the same whatever the base contains.
            foreach (string quality in new string[] { "Неопределенно", "Blu-Ray", "BDRemux", "HD DVD", "HD DVDRemux", "WEB-DL", "HDTV", "BDRip", "HD DVDRip", "WEB-DLRip", "HDTVRip", "HDRip", "DVD Custom", "DVD", "DVDRip", "PDTV и PDTVRip", "SATRip, DVBRip, DTVRip", "TVRip", "LDRip", "TC", "SCR (VHSScr) и DVDScr", "WP", "VHSRip", "TS", "CAMRip" })
            {
                qualities.Add(quality);
            }
            pickerQuality.ItemsSource = qualities;

            // Перечень разрешений
            List<string> resolutions = new List<string>();
            resolutions.Add("Любое разрешение");
            foreach (string resolution in new string[] { "SD", "HD", "Full HD", "2k QHD", "4k UHD", "8k UHD", "Нестандартное разрешение" })
            {
                resolutions.Add(resolution);
            }
            pickerResolution.ItemsSource = resolutions;

            // Перечень стран
            List<string> countries = new List<string>();
            countries.Add("Все страны");
            foreach (var item in db.Table<Countries>().OrderBy(i => i.Name))
            {
                countries.Add(item.Name);
            }
            pickerCountry.ItemsSource = countries;

            // Перечень жанров
            List<string> genres = new List<string>();
            genres.Add("Все жанры");
            foreach (var item in db.Table<Genres>().OrderBy(i => i.Name))
            {
                genres.Add(item.Name);
            }
            pickerGenres.ItemsSource = genres;
        }

        /// <summary>
        /// Hides both status panels and then either shows slNoBase, when the file is missing or any
        /// exception occurs, or rebuilds films from the base.
        /// </summary>
        public void ShowListFilms()
        {
            slNoBase.IsVisible = false;
            gridAddFilm.IsVisible = false;
            if (!System.IO.File.Exists(SettingApp.ActiveBasePath))
            {
                listView_films.BindingContext = null;
                slNoBase.IsVisible = true;
                return;
            }
            try
            {
                // The second argument is sqlite-net's storeDateTimeAsTicks flag.
                using (var db = new SQLiteConnection(SettingApp.ActiveBasePath, true))
                {
                    db.ExecuteScalar<string>("PRAGMA query_only = True");
                    // films is replaced at this point, so an exception later in the loop leaves it
                    // partly filled while slNoBase is shown.
                    films = new ObservableCollection<Film>();

                    LoadFilterWord(db);
                    // Считываем данные
                    loadCGDAtoCollection(db);

                    // Only the listed columns are selected, so the full cover and other unlisted
                    // Movies columns are never loaded. CoverThumb is the only image data read.
                    foreach (var film in db.Query<Movies>("SELECT id, Name, AltName, Year, FilePath, DateAdd, DateFile, IMDb, Kinopoisk, Favorites, Viewed, Rating, Resolution, Source, VideoQuality, Series, CoverThumb FROM Movies"))
                    {
                        ImageSource cover;
                        // A film with no thumbnail uses the bundled nocover.png. Otherwise the
                        // stream factory wraps the stored bytes in a new MemoryStream each time
                        // the image is requested.
                        if (film.CoverThumb == null) { cover = ImageSource.FromFile("nocover.png"); }
                        else { cover = ImageSource.FromStream(() => { return new MemoryStream(film.CoverThumb); }); }

                        // Расположения
                        var locatedName = "";
                        // Only the first link found for the film is used. A film with several
                        // location links shows one of them, and a film with none leaves
                        // locatedName empty.
                        var locatedLink = dbLinksLocated.FirstOrDefault(ll => ll.FilmID == film.id);
                        if (locatedLink != null)
                        {
                            var locatedWord = dbLocated.FirstOrDefault(l => l.id == locatedLink.id);
                            if (locatedWord != null)
                            {
                                locatedName = locatedWord.Name;
                            }
                        }

                        // Информация о файле
                        var info = "";
                        // Each non-empty part is appended followed by " / ". For Year 2001 and
                        // Resolution HD this gives "2001 г. / HD / ".
                        if (!string.IsNullOrEmpty(film.Year)) { 
                            info += film.Year + " г. / "; 
                        }
                        if (!string.IsNullOrEmpty(film.Resolution)) { 
                            info += film.Resolution + " / "; 
                        }
                        if (!string.IsNullOrEmpty(film.VideoQuality)) { 
                            info += film.VideoQuality + " / "; 
                        }
                        if (!string.IsNullOrEmpty(locatedName)) { 
                            info += locatedName + " / "; 
                        }
                        // Trim removes the final space and TrimEnd removes the final slash. "2001
                        // г. / HD / " therefore becomes "2001 г. / HD ", and a film with no parts
                        // gives an empty string.
                        info = info.Trim().TrimEnd(new char[] { '/' });

                        films.Add(new Film() { Cover = cover, Id = film.id, pathFilm = film.FilePath, Name = film.Name, AltName = film.AltName, Year = film.Year, DateAdd = film.DateAdd, DateFile = film.DateFile, IMDb = film.IMDb, KinopoiskRating = film.Kinopoisk, Resolution = film.Resolution, VideoQuality = film.VideoQuality, Series = film.Series, Rating = film.Rating, View = film.Viewed, Fav = film.Favorites, Located = locatedName, Info = info });
                    }

                    // Sorting also runs Filter, so the visible list is refreshed after the reload.
                    SortFilms();
                }
            }
            catch (Exception)
            {
                listView_films.BindingContext = null;
                slNoBase.IsVisible = true;

            }
        }

        public static ObservableCollection<Film> filteredFilms { get; set; }

        private void OnMenuOpen(object sender, EventArgs args)
        {
            ((MasterDetailPage)Application.Current.MainPage).IsPresented = true;
            MasterPage.Instance.ShowInfoBase();
        }

        /// <summary>
        /// Refuses with a three-second message when there is no base file or no film list has been
        /// loaded yet.
        /// </summary>
        private async void OpenAddFilm_Tapped(object sender, EventArgs e)
        {
            if (!System.IO.File.Exists(SettingApp.ActiveBasePath) || films == null)
            {
                DependencyService.Get<IOsAndroid>().ShowMessage("Что бы добавить фильм, вы должны создать или подключить базу фильмов.", 3000);
                return;
            }
            // A new page is created on every tap. The flag only blocks a push while an earlier
            // page has appeared and not yet disappeared.
            var addEditPage = new AddEditPage("add");
            // lastAddID is cleared as the add page appears.
            addEditPage.Appearing += (a, b) => { openAddEditPage = true; lastAddID = 0; };
            addEditPage.Disappearing += (a, b) => { openAddEditPage = false; };
            if (!openAddEditPage)
            {
                await Navigation.PushModalAsync(addEditPage);
            }
        }

        private async void OpenSort_Clicked(object sender, EventArgs e)
        {
            var sortPage = new SortPage();
            sortPage.Appearing += (a, b) => { openSortPage = true; };
            sortPage.Disappearing += (a, b) => { openSortPage = false; };
            if (!openSortPage)
            {
                await Navigation.PushModalAsync(sortPage);
            }
        }

        /// <summary>
        /// Reads the ListView's SelectedItem rather than the event's item and stores the film's id
        /// in Data.SelectFilmID before the info page is built.
        /// </summary>
        private async void listView_films_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var item = listView_films.SelectedItem as Film;
            if (item == null)
                return;

            Data.SelectFilmID = item.Id;

            var infoFilmPage = new InfoFilmPage();
            infoFilmPage.Appearing += (a, b) => { openInfoFilmPage = true; };
            infoFilmPage.Disappearing += (a, b) => { openInfoFilmPage = false; };
            if (!openInfoFilmPage)
            {
                await Navigation.PushModalAsync(infoFilmPage);
            }
                
        }

        /// <summary>
        /// Applies one value from another page to the filter controls. filter chooses the control,
        /// and moreInfoField chooses among the MoreInfo pickers.
        /// </summary>
        public void FilterSelect(string filter, string result, string moreInfoField) {

            switch (filter)
            {
                case "Country":
                    // FirstOrDefault yields null when result is not one of the picker's items, so
                    // an unknown name clears the selection instead of matching something else.
                    pickerCountry.SelectedItem = pickerCountry.Items.FirstOrDefault(i => i == result);
                    break;
                // The case label must be spelled exactly "Genry" to match what callers pass.
                case "Genry":
                    pickerGenres.SelectedItem = pickerGenres.Items.FirstOrDefault(i => i == result);
                    break;
                
                case "Directed":
                    // The click flag is raised before the text is set, so it is already true when
                    // the entry's text-change handling runs.
                    clickDirected = true;
                    entrySearchDirector.Text = result;
                    break;
                case "Actors":
                    clickActor = true;
                    entrySearchActor.Text = result;
                    break;
                case "Tags":
                    clickTag = true;
                    entrySearchTag.Text = result;
                    break;
                
                case "MoreInfo":
                    switch (moreInfoField)
                    {
                        case "year":
                            pickerYear.SelectedItem = pickerYear.Items.FirstOrDefault(i => i == result);
                            break;
                        case "located":
                            pickerLocate.SelectedItem = pickerLocate.Items.FirstOrDefault(i => i == result);
                            break;
                        case "resolution":
                            pickerResolution.SelectedItem = pickerResolution.Items.FirstOrDefault(i => i == result);
                            break;
                        case "quality":
                            pickerQuality.SelectedItem = pickerQuality.Items.FirstOrDefault(i => i == result);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Does nothing without a base file or a loaded list. Otherwise it picks a sort key from
        /// SettingApp.Sort, rebuilds films in that order and always ends by calling Filter.
        /// </summary>
        public void SortFilms()
        {
            if (!System.IO.File.Exists(SettingApp.ActiveBasePath) || films == null)
            {
                return;
            }
            
            // Name is the default key, so an unrecognised SettingApp.Sort value sorts by name.
            Func<Film, object> orderBy = i => i.Name;
            switch (SettingApp.Sort)
            {
                case "Name":
                    orderBy = i => i.Name;
                    break;
                case "AltName":
                    orderBy = i => i.AltName;
                    break;
                case "Year":
                    // Year is a string, so it compares as text: "1999" comes before "2001", and
                    // empty or null years sort first in ascending order.
                    orderBy = i => i.Year;
                    break;
                case "DateAdd":
                    orderBy = i => i.DateAdd;
                    break;
                case "DateFile":
                    orderBy = i => i.DateFile;
                    break;
                case "IMDb":
                    orderBy = i => i.IMDb;
                    break;
                case "Kinopoisk":
                    orderBy = i => i.KinopoiskRating;
                    break;
                default:
                    break;
            }

            if (films != null)
            {
                // When SortASC_DESC is neither "ASC" nor "DESC", films keeps its current order and
                // only Filter runs. OrderBy is stable, so films with equal keys keep their
                // previous relative order.
                if (SettingApp.SortASC_DESC == "ASC")
                {
                    films = new ObservableCollection<Film>(films.OrderBy(orderBy));
                }
                else if (SettingApp.SortASC_DESC == "DESC")
                {
                    films = new ObservableCollection<Film>(films.OrderByDescending(orderBy));
                }
            }
            Filter();
        }

        private async void OnSearchOpen(object sender, EventArgs args)
        {
            // ShowHidePanelFilter is called first only when the filter grid's vertical offset is
            // 0.
            if (gridFilter.TranslationY == 0)
            {
                ShowHidePanelFilter();
            }
            // The search grid is placed one screen width to the right and then slides to offset 0
            // over 500 ms.
            gridMainSearch.TranslationX = gridMain.Width;
            gridMainSearch.IsVisible = true;
            await gridMainSearch.TranslateTo(0, 0, 500, Easing.CubicOut);
        }

        private async void OnSearchClose(object sender, EventArgs args)
        {
            // The grid is hidden only after the slide-out animation has finished.
            await gridMainSearch.TranslateTo(gridMain.Width, 0, 500, Easing.CubicIn);
            gridMainSearch.IsVisible = false;
        }

        private void OnClearSearch(object sender, EventArgs args)
        {
            entrySearch.Text = "";
        }

        /// <summary>
        /// The clear button is shown only while the search text is non-empty, and every change
        /// re-runs Filter.
        /// </summary>
        private void OnTextChangedSearch(object sender, TextChangedEventArgs args)
        {
            if (entrySearch.Text.Length > 0)
            {
                btnClearSearch.IsVisible = true;
            }
            else
            {
                btnClearSearch.IsVisible = false;
            }

            Filter();
        }

        /// <summary>
        /// After the controls are reset and the list is re-filtered, the view scrolls back to the
        /// selected film, if there is one.
        /// </summary>
        private void OnFilterReset(object sender, EventArgs args)
        {
            ResetFilter();
            Filter();

            var result = listView_films.SelectedItem as Film;
            if (result != null)
            {
                listView_films.ScrollTo(result, ScrollToPosition.Start, false);
            }
        }

        private void ResetFilter()
        {
            stopFilter = true;

            // The rating slider goes back to 0 with its switch off, and the label shows "ВСЕ"
            // instead of a number.
            slRating.Value = 0;
            swRating.IsToggled = false;
            labelRating.IsVisible = true;
            labelRating.Text = "ВСЕ";
            // Index -1 leaves a picker with nothing selected, which is different from choosing its
            // placeholder at index 0.
            pickerYear.SelectedIndex = -1;
            pickerShow.SelectedIndex = -1;
            pickerFav.SelectedIndex = -1;
            pickerLocate.SelectedIndex = -1;
            pickerQuality.SelectedIndex = -1;
            pickerResolution.SelectedIndex = -1;
            pickerCountry.SelectedIndex = -1;
            pickerGenres.SelectedIndex = -1;
            entrySearchTag.Text = string.Empty;
            entrySearchDirector.Text = string.Empty;
            entrySearchActor.Text = string.Empty;
            entrySearchFilm.Text = string.Empty;

            // Lowered only after all the controls have been reset, so the flag covers every change
            // event raised above.
            stopFilter = false;
        }

    }
}
