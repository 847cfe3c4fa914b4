/*
 * Shows one film's details, chosen by Data.SelectFilmID, on a modal page, and lets the user edit
 * or delete it. The constructor sizes thumbnails from the screen width and then calls
 * ShowInfoFilm. ShowInfoFilm reads the film and its linked names from the SQLite base,
 * cross-checks the located place against DetailPage's in-memory lists, and unpacks the stored
 * cover and frame images. Remove_Tapped deletes the film from the base and from DetailPage's
 * shared lists. Edit_Tapped opens AddEditPage and, if the static editApplied flag is set when it
 * closes, clears the generated series block and runs ShowInfoFilm again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Timers;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BoxMovies.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InfoFilmPage : ContentPage {
        /// <summary>
        /// Fires HideSliderRating every 5 seconds once started; it is not started here, and
        /// System.Timers.Timer raises Elapsed on a thread-pool thread rather than the UI thread.
        /// </summary>
        private System.Timers.Timer timerRating;
        private double screenWidth;
        /// <summary>
        /// Width given to each landscape frame thumbnail, computed once in the constructor from the
        /// screen width.
        /// </summary>
        private double frameWidth;
        private double density;
        /// <summary>
        /// Name-to-image map deserialized from the film's ImagesFilm blob; the "cover" key holds
        /// the cover and every other key holds a frame.
        /// </summary>
        private Dictionary<string, byte[]> framesDict;
        /// <summary>
        /// True while the AddEditPage opened by Edit_Tapped is on screen, so a second tap cannot
        /// push another copy.
        /// </summary>
        private bool openAddEditPage;
        /// <summary>
        /// Public and static so other code can set it; Edit_Tapped reads and resets it when the
        /// edit page disappears, and reloads the details if it was set.
        /// </summary>
        public static bool editApplied;
        /// <summary>
        /// This field and the six below are filled by ShowInfoFilm and stay empty strings when the
        /// film lacks that data.
        /// </summary>
        private string urlTrailer;
        private string urlFilmToK;
        private string urlFilmToI;
        private string yearFilm;
        private string locatedFilm;
        private string resolutionFilm;
        private string qualityFilm;

        public InfoFilmPage() {
            screenWidth = Application.Current.MainPage.Width;
            density = DeviceDisplay.MainDisplayInfo.Density;
            urlTrailer = "";
            urlFilmToK = "";
            urlFilmToI = "";
            yearFilm = "";
            locatedFilm = "";
            resolutionFilm = "";
            qualityFilm = "";

            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);

            timerRating = new System.Timers.Timer();
            timerRating.Interval = 5000;
            timerRating.Elapsed += new ElapsedEventHandler(this.HideSliderRating);

            // Fits as many 120-unit columns as the width allows and subtracts 2 units per column
            // as spacing, e.g. width 400 gives count 3 and frameWidth 400/3 - 6 ≈ 127.3.
            double count = Math.Floor(screenWidth / 120);

            // A width under 120 gives count 0; forcing 1 avoids dividing by zero in the next line.
            if (count == 0) count = 1;
            frameWidth = screenWidth / count - (count * 2);

            cvImages.ItemTemplate = CreateImagesTemplate();
            cvImages.IsVisible = false;

            // Starts hidden and 40 units down, the state OpenPanel_Tapped expects before it slides
            // the panel up.
            gridPanel.IsVisible = false;
            gridPanel.TranslationY = 40;
            
            ShowInfoFilm();
        }
        
        private async void Close_Tapped(object sender, EventArgs e) {
            await Navigation.PopModalAsync();
        }
        
        /// <summary>
        /// Static, so all instances share them; ShowSeriesBlock binds to seriesItem, so it must be
        /// filled before that call.
        /// </summary>
        private static ObservableCollection<SeriesItem> seriesItem { get; set; }
        private static ObservableCollection<Frame> frame { get; set; }

        /// <summary>
        /// Fills every control from the film row; an edit reload calls it again, so each section
        /// sets both text and visibility instead of relying on defaults.
        /// </summary>
        private void ShowInfoFilm() {
            // With no base file or no matching film the method returns early and the controls keep
            // their XAML defaults.
            if (!File.Exists(SettingApp.ActiveBasePath)) return;

            using (var db = new SQLite.SQLiteConnection(SettingApp.ActiveBasePath, true)) {

                // Makes this connection refuse writes, since this method only reads.
                db.ExecuteScalar<string>("PRAGMA query_only = True");

                var film = db.Table<Movies>().Where(v => v.id == Data.SelectFilmID).FirstOrDefault();
                if (film == null) return;
                
                txtName.Text = film.Name;
                txtAltName.Text = film.AltName;
                txtYear.Text = film.Year;
                yearFilm = txtYear.Text;
                string imdb = "-";
                
                if (!String.IsNullOrEmpty(film.IMDb))
                    imdb = film.IMDb;

                txtIMDb.Text = imdb;

                string kinopoisk = "-";

                if (!String.IsNullOrEmpty(film.Kinopoisk))
                    kinopoisk = film.Kinopoisk;

                txtKinopoisk.Text = kinopoisk;

                LinkTrailer.IsVisible = false;
                if (film.TrailerUrl.Length > 0) {
                    urlTrailer = film.TrailerUrl;
                    LinkTrailer.IsVisible = true;
                }

                StatusIconViewed(film.Viewed);
                StatusIconFav(film.Favorites);

                ShowRating(film.Rating);
                
                // Drops U+0097 characters, then collapses any run of two or more whitespace
                // characters, newlines included, into one space.
                string description = film.Description.Replace("\u0097", "");
                description = Regex.Replace(description, @"\s{2,}", " ");
                txtDescription.Text = description;
                                
                // LinksFilm holds entries like ['site':'url']; group 2 is the site name and group
                // 3 the link, and only the two recognised site names are kept.
                Match m = Regex.Match(film.LinksFilm, @"(\['(.+?)':'(.+?)'\])");

                while (m.Success) {
                    string name = m.Groups[2].ToString();
                    string link = m.Groups[3].ToString();

                    switch (name) {
                        case "kinopoisk.ru":
                            urlFilmToK = link;
                            break;
                        case "imdb.com":
                            urlFilmToI = link;
                            break;
                        default:
                            break;
                    }

                    m = m.NextMatch();
                }
                
                string located = "";

                // The located place comes from DetailPage's cached link and word lists, not from
                // this connection.
                DetailPage.LinkData linkLocated = DetailPage.dbLinksLocated.Where(ll => ll.FilmID == film.id).FirstOrDefault();
                if (linkLocated != null) {
                    DetailPage.WordData w = DetailPage.dbLocated.Where(l => l.id == linkLocated.id).FirstOrDefault();

                    if (w != null) {
                        locatedFilm = w.Name;
                        located = " / " + w.Name;
                    }
                }

                string resolution = film.Resolution;
                resolutionFilm = resolution;
                if (resolution.Length > 0) resolution = " / " + resolution;

                string quality = film.VideoQuality;
                qualityFilm = quality;
                if (quality.Length > 0) quality = " / " + quality;

                // Joins the added date with the optional located, resolution and quality parts,
                // each prefixed by " / " only when non-empty.
                txtDateAdd.Text = film.DateAdd.ToLongDateString() + located + resolution + quality;

                //Prem
                string worldPremiere = film.WorldPremiere;
                string rusPremiere = film.RusPremiere;
                string premiere = "";

                if (worldPremiere.Length > 0) worldPremiere = "Мир " + worldPremiere;
                if (rusPremiere.Length > 0) rusPremiere = "РФ " + rusPremiere;

                // The separator is used only when both premieres exist, e.g. "Мир X / РФ Y"; with
                // one, just that part shows.
                if (worldPremiere.Length > 0 && rusPremiere.Length > 0) premiere = " / ";

                premiere = worldPremiere + premiere + rusPremiere;

                txtPrem.IsVisible = true;
                if (String.IsNullOrEmpty(premiere))
                    txtPrem.IsVisible = false;

                txtPrem.Text = premiere;

                //Butget
                txtButget.Text = film.Butget;
                txtButget.IsVisible = true;
                if (String.IsNullOrEmpty(film.Butget))
                    txtButget.IsVisible = false;

                //Sbory
                string feesWorld = "";
                string feesUsa = "";
                string feesRus = "";
                string separator = "";

                // Each present fee adds a " / " for the next one, so there is no leading
                // separator, e.g. only USA and Russia gives "США A / РФ B".
                if (film.FeesWorld.Length > 0) {
                    feesWorld = "Мир " + film.FeesWorld;
                    separator = " / ";
                }

                if (film.FeesUsa.Length > 0) {
                    feesUsa = separator + "США " + film.FeesUsa;
                    separator = " / ";
                }

                if (film.FeesRus.Length > 0) {
                    feesRus = (separator + "РФ " + film.FeesRus);
                }

                string feesText = feesWorld + feesUsa + feesRus;

                txtFees.Text = feesText;
                txtFees.IsVisible = true;
                if (String.IsNullOrEmpty(feesText))
                    txtFees.IsVisible = false;

                //Страна
                var cLinks = db.Table<LinksCountries>().Where(v => v.FilmID == film.id);
                string txtCountries = "";
                foreach (LinksCountries item in cLinks) {
                    var r = db.Table<Countries>().Where(v => v.id == item.CountriesID).FirstOrDefault();
                    txtCountries += r.Name + ", ";
                }

                // Removes the trailing ", " left by the loop: "A, B, " becomes "A, B," after Trim
                // and "A, B" after Trim(','); no links leave the label empty and hidden.
                txtCountry.Text = txtCountries.Trim().Trim(',');
                txtCountry.IsVisible = true;
                if (String.IsNullOrEmpty(txtCountry.Text))
                    txtCountry.IsVisible = false;

                //Жанры
                var gLinks = db.Table<LinksGenres>().Where(v => v.FilmID == film.id);
                string txtGenres = "";
                foreach (LinksGenres item in gLinks) {
                    var r = db.Table<Genres>().Where(v => v.id == item.GenresID).FirstOrDefault();
                    txtGenres += r.Name + ", ";
                }

                txtGenry.Text = txtGenres.Trim().Trim(',');
                txtGenry.IsVisible = true;
                if (String.IsNullOrEmpty(txtGenry.Text))
                    txtGenry.IsVisible = false;


                //Режиссер
                var dLinks = db.Table<LinksDirected>().Where(v => v.FilmID == film.id);
                string txtDirected = "";
                foreach (LinksDirected item in dLinks) {
                    var r = db.Table<Directed>().Where(v => v.id == item.DirectedID).FirstOrDefault();
                    txtDirected += r.Name + ", ";
                }

                txtDirected = txtDirected.Trim().Trim(',');
                this.txtDirected.Text = txtDirected;
                this.txtDirected.IsVisible = true;
                if (String.IsNullOrEmpty(this.txtDirected.Text))
                    this.txtDirected.IsVisible = false;

                //Актеры
                var aLinks = db.Table<LinksActors>().Where(v => v.FilmID == film.id);
                string txtActors = "";
                foreach (LinksActors item in aLinks) {
                    var r = db.Table<Actors>().Where(v => v.id == item.ActorsID).FirstOrDefault();
                    txtActors += r.Name + ", ";
                }

                txtActors = txtActors.Trim().Trim(',');
                this.txtActors.Text = txtActors;
                this.txtActors.IsVisible = true;
                if (String.IsNullOrEmpty(this.txtActors.Text))
                    this.txtActors.IsVisible = false;

                //Tags
                var tLinks = db.Table<LinksTags>().Where(v => v.FilmID == film.id);
                string txtTags = "";
                foreach (LinksTags item in tLinks) {
                    var r = db.Table<Tags>().Where(v => v.id == item.TagsID).FirstOrDefault();
                    txtTags += r.Name + ", ";
                }

                txtTags = txtTags.Trim().Trim(',');
                this.txtTags.Text = txtTags;
                this.txtTags.IsVisible = true;
                if (String.IsNullOrEmpty(this.txtTags.Text))
                    this.txtTags.IsVisible = false;

                //Продолжительность
                try {
                    // Cleared first so a value that fails to parse, caught below, leaves an empty
                    // label instead of stale text.
                    txtDuration.Text = "";
                    string durS = film.Duration;
                    if (durS != null && durS.Length > 0 && durS != "0") {
                        // Duration is stored as milliseconds text, e.g. "5400000" becomes 90
                        // minutes, shown as "90 мин. / 01:30".
                        TimeSpan ts = TimeSpan.FromMilliseconds(Convert.ToDouble(durS, System.Globalization.CultureInfo.InvariantCulture));
                        txtDuration.Text = Math.Floor(ts.TotalMinutes).ToString() + " мин. / " + ts.ToString(@"hh\:mm");
                    }
                } catch { }

                //Series
                slSeries.IsVisible = false;
                // Series entries look like ['name':'…':'ms']; names go to seriesItem and the third
                // group is summed as milliseconds, skipping entries that fail to parse.
                if (film.Series != null && film.Series.Length > 0) {
                    seriesItem = new ObservableCollection<SeriesItem>();

                    int totalDuration = 0;
                    Match m2 = Regex.Match(film.Series, @"\['(.+?)':'(.+?)':'(.+?)'\]");
                    slSeries.IsVisible = true;
                    while (m2.Success) {
                        SeriesItem r = new SeriesItem();
                        r.Name = m2.Groups[1].ToString();
                        seriesItem.Add(r);

                        try {
                            totalDuration += Convert.ToInt32(m2.Groups[3].ToString());
                        } catch { }

                        m2 = m2.NextMatch();
                    }

                    this.ShowSeriesBlock(seriesItem.Count());

                    // A non-zero series total replaces the film duration text, e.g. 8100000 ms
                    // gives "2 ч. 15 мин.", and from 86400000 ms on days are shown with two-digit
                    // hours and minutes.
                    if (totalDuration != 0) {
                        TimeSpan ts = TimeSpan.FromMilliseconds(totalDuration);
                        if (ts.Days > 0) {
                            txtDuration.Text = $"{ts.Days} д. {ts.Hours.ToString("D2")} ч. {ts.Minutes.ToString("D2")} мин.";
                        } else {
                            txtDuration.Text = $"{ts.Hours} ч. {ts.Minutes} мин.";
                        }
                    }
                }
                

                //Список кадров
                cvImages.IsVisible = false;
                
                // A null result means there is no image data, and the frame strip stays hidden.
                byte[] images = film.ImagesFilm.Decompress();

                if (images != null) {
                    frame = new ObservableCollection<Frame>();
                    cvImages.BindingContext = frame;

                    using (MemoryStream ms = new MemoryStream(images)) {
                        // FramesBinder is set as the formatter's Binder, so it governs which types
                        // deserialization may resolve.
                        BinaryFormatter bf = new BinaryFormatter { Binder = new FramesBinder() };
                        framesDict = (Dictionary<string, byte[]>)bf.Deserialize(ms);

                        ms.Close();
                        ms.Dispose();

                        foreach (KeyValuePair<string, byte[]> item in framesDict) {
                            if (item.Key == "cover") {
                                // The cover is resized to 150 units high and thumbnails to 100,
                                // multiplied by density to get pixels.
                                var imgData = item.Value.ResizeImage(0, 150 * (float)density);
                                if (imgData.img != null) {
                                    imgCover.Source = ImageSource.FromStream(() => new MemoryStream(imgData.img));
                                }
                            } else {
                                var imgData = item.Value.ResizeImage(0, 100 * (float)density);
                                if (imgData.img != null) {
                                    double w = frameWidth;
                                    // Portrait frames use their own pixel width converted back to
                                    // units instead of the shared frameWidth.
                                    if (imgData.height > imgData.width)
                                        w = imgData.width / density;

                                    frame.Add(new Frame() {
                                        Width = w,
                                        Key = item.Key,
                                         ImgThumb = ImageSource.FromStream(() => new MemoryStream(imgData.img))
                                    });
                                }
                            }
                        }

                        // The strip is shown only when at least one thumbnail was decoded.
                        if (frame.Count() > 0) {
                            cvImages.IsVisible = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends a title, a divider and a horizontal grid of episode names to slSeries; the
        /// children are appended, not replaced, so callers clear slSeries before calling again.
        /// </summary>
        private void ShowSeriesBlock(int count) {
            // Two names per column, half the count rounded up and capped at 8 rows, e.g. 5
            // episodes give 3 rows and a height of 60, and 20 episodes give 8 rows and 160.
            int rows = (int)Math.Round((double)count / 2, MidpointRounding.AwayFromZero);
            if (rows > 8) rows = 8;

            Label seriesTitle = new Label() {
                Text = string.Format("Список серий (всего {0}):", count)
            };
            slSeries.Children.Add(seriesTitle);

            BoxView bv = new BoxView {
                HeightRequest = 1,
                Color = Color.FromHex("#B3BFCD"),
                Margin = new Thickness(0, 5, 0, 5)
            };
            slSeries.Children.Add(bv);

            DataTemplate cvItemTemplate = new DataTemplate(typeof(Label));
            cvItemTemplate.SetBinding(Label.TextProperty, "Name");
            cvItemTemplate.SetValue(Label.LineBreakModeProperty, LineBreakMode.TailTruncation);

            CollectionView cvList = new CollectionView();
            cvList.ItemsLayout = new Xamarin.Forms.GridItemsLayout(rows, Xamarin.Forms.ItemsLayoutOrientation.Horizontal) {
                HorizontalItemSpacing = 10
            };
            cvList.HeightRequest = 20 * rows;
            cvList.ItemTemplate = cvItemTemplate;
            cvList.ItemsSource = seriesItem;
            slSeries.Children.Add(cvList);
        }

        /// <summary>
        /// Toggles the action panel with a 400 ms slide between offset 40 and 0; when hiding, it
        /// becomes invisible only after the slide ends.
        /// </summary>
        private async void OpenPanel_Tapped(object sender, EventArgs e) {
            if (gridPanel.IsVisible) {
                gridPanel.TranslationY = 0;

                await gridPanel.TranslateTo(0, 40, 400, Easing.CubicInOut);
                gridPanel.IsVisible = false;
            } else {
                // Resetting the offset before showing makes the slide always start from 40, even
                // if an earlier animation stopped midway.
                gridPanel.TranslationY = 40;
                gridPanel.IsVisible = true;
                
                await gridPanel.TranslateTo(0, 0, 400, Easing.CubicInOut);
            }
        }

        /// <summary>
        /// After confirmation, closes the page, updates DetailPage's lists and count, and then
        /// deletes the film and its link rows from the base.
        /// </summary>
        private async void Remove_Tapped(object sender, EventArgs e) {
            bool answer = await DisplayAlert("Удаление фильма", "Вы действительно хотите удалить этот фильм из базы?", "Удалить", "Отмена");
            if (!answer) return;

            await Navigation.PopModalAsync();

            //Обновим данные на главном окне
            DetailPage.Film film = DetailPage.films.FirstOrDefault(i => i.Id == Data.SelectFilmID);
            if (film != null) {
                DetailPage.films.Remove(film);
            }

            //Обновим данные на главном окне (filteredFilms)
            DetailPage.Film film2 = DetailPage.filteredFilms.FirstOrDefault(i => i.Id == Data.SelectFilmID);
            if (film2 != null) {
                DetailPage.filteredFilms.Remove(film2);
            }

            DetailPage.Instance.ShowCountFilmToPanel();

            using (var db = new SQLite.SQLiteConnection(SettingApp.ActiveBasePath, true)) {
                //Главная запись              
                db.Execute("PRAGMA synchronous = NORMAL");

                db.Execute("DELETE FROM Movies WHERE id=?", Data.SelectFilmID);

                //Ссылки на актеров, если есть и не на больше 1 фильме, то удаляем данные актера
                var requestActors = DetailPage.dbLinksActors.Where(v => v.FilmID == Data.SelectFilmID);
                foreach (var item in requestActors) {
                    var linksOfActor = DetailPage.dbLinksActors.Where(i => i.id == item.id);
                    if (linksOfActor.Count() == 1) {
                        db.Execute("DELETE FROM Actors WHERE id=?", item.id);

                        var actor = DetailPage.dbActors.Where(i => i.id == item.id);
                        DetailPage.dbActors.Remove(actor.FirstOrDefault());
                    }
                }

                // Removes this film's actor links from the cached list; ToList takes a copy first,
                // so the list is not changed while a query over it is still running.
                DetailPage.dbLinksActors.Where(i => i.FilmID == Data.SelectFilmID).ToList().All(i => DetailPage.dbLinksActors.Remove(i));

                //Ссылки на режиссеров, если есть и не на больше 1 фильме, то удаляем данные режиссера
                var requestDirected = DetailPage.dbLinksDirected.Where(v => v.FilmID == Data.SelectFilmID);
                foreach (var item in requestDirected) {
                    var linksOfDirector = DetailPage.dbLinksDirected.Where(i => i.id == item.id);
                    if (linksOfDirector.Count() == 1) {
                        db.Execute("DELETE FROM Directed WHERE id=?", item.id);

                        var director = DetailPage.dbDirected.Where(i => i.id == item.id);
                        DetailPage.dbDirected.Remove(director.FirstOrDefault());
                    }
                }

                DetailPage.dbLinksDirected.Where(i => i.FilmID == Data.SelectFilmID).ToList().All(i => DetailPage.dbLinksDirected.Remove(i));

                // The link rows in all six link tables are deleted from the base; only the actor
                // and director caches were updated above.
                db.Execute("DELETE FROM LinksActors WHERE FilmID=?", Data.SelectFilmID);
                db.Execute("DELETE FROM LinksCountries WHERE FilmID=?", Data.SelectFilmID);
                db.Execute("DELETE FROM LinksDirected WHERE FilmID=?", Data.SelectFilmID);
                db.Execute("DELETE FROM LinksGenres WHERE FilmID=?", Data.SelectFilmID);
                db.Execute("DELETE FROM LinksTags WHERE FilmID=?", Data.SelectFilmID);
                db.Execute("DELETE FROM LinksLocated WHERE FilmID=?", Data.SelectFilmID);
            }
        }
        /// <summary>
        /// The Appearing and Disappearing handlers keep openAddEditPage in step with the edit page;
        /// handlers are attached to each newly created page.
        /// </summary>
        private async void Edit_Tapped(object sender, EventArgs e) {
            AddEditPage page = new AddEditPage("edit");
            page.Appearing += (a, b) => {
                openAddEditPage = true;
            };

            page.Disappearing += (a, b) => {
                openAddEditPage = false;
                if (editApplied) {
                    editApplied = false;
                    // The series block is built by appending children, so it is cleared before
                    // ShowInfoFilm builds it again.
                    slSeries.Children.Clear();
                    this.ShowInfoFilm();
                }
            };

            if (!openAddEditPage)
                await Navigation.PushModalAsync(page);
        }
    }
}
