/*
 * Fills the add/edit form with film details fetched from web pages and links comma-separated words
 * (countries, genres, directors, actors, tags) to the selected film in SQLite. Each short page
 * method creates a new FilmInfoLoader or FilmPageLoader bound to this page. The loader calls
 * Data.ReadUrlPage synchronously, then queues the form update or failure handling on the main
 * thread with Device.BeginInvokeOnMainThread. When a fetch ends on the captcha path, a YaCaphaPage
 * is pushed modally, and LoadInfoFilm is called again only if Data.captchaOK is true when that
 * page disappears. LinkWordsToFilm writes link rows to the database and appends matching entries
 * to DetailPage's static lists so the two stay in step.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Application = Xamarin.Forms.Application;

namespace BoxMovies.Views
{
    public partial class AddEditPage : ContentPage
    {
        #region
        public static double frameWidth = 0;
        /// <summary>
        /// Static, so every AddEditPage instance shares it. SaveCover writes the "cover" key
        /// through the indexer, so a second cover replaces the first instead of throwing.
        /// </summary>
        public static Dictionary<string, byte[]> framesDict = new Dictionary<string, byte[]>();

        /// <summary>
        /// Bindable item whose setters raise PropertyChanged only when the new value differs.
        /// Assigning the same value again therefore triggers no UI refresh.
        /// </summary>
        public class Frame : INotifyPropertyChanged
        {
            string key;
            ImageSource imgThumb;
            bool load;
            bool check;
            bool checkVisible;
            double width;

            public string Key { get { return key; } set { if (key != value) { key = value; OnPropertyChanged(); } } }
            public ImageSource ImgThumb { get { return imgThumb; } set { if (imgThumb != value) { imgThumb = value; OnPropertyChanged(); } } }
            public bool Load { get => load; set { if (load != value) { load = value; OnPropertyChanged(); } } }
            public bool Check { get => check; set { if (check != value) { check = value; OnPropertyChanged(); } } }
            public bool CheckVisible { get => checkVisible; set { if (checkVisible != value) { checkVisible = value; OnPropertyChanged(); } } }
            public double Width { get => width; set { if (width != value) { width = value; OnPropertyChanged(); } } }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Called from a setter with no argument, CallerMemberName makes the compiler supply
            /// the property name, for example "Check", so bindings receive the right name.
            /// </summary>
            public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string prop = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        }
        #endregion

        #region
        /// <summary>
        /// For each word, looks up a row in nameTable by name, inserts the row if none is found,
        /// and takes its id. It then inserts a link row pairing Data.SelectFilmID with that id and
        /// mirrors both into DetailPage's lists. nameTable must be one of the five exact strings
        /// tested below; any other value leaves every word unprocessed. Because Data.SelectFilmID
        /// is read for each link, it must already hold the film's id.
        /// </summary>
        static void LinkWordsToFilm(string nameTable, string words, ref SQLite.SQLiteConnection db)
        {
            // Each comma-separated piece becomes one word after trimming; empty pieces, as a
            // trailing comma leaves, are skipped.
            string[] arrayWords = words.Split(',');
            foreach (string d in arrayWords)
            {
                string word = d.Trim();
                if (word.Length == 0)
                    continue;
                int id;
                if (nameTable == "Countries")
                {
                    // The name is a bound parameter. Quote and bracket characters are replaced
                    // with "_", which LIKE treats as any single character, so "O'Brien" still
                    // matches a stored "O'Brien". SQLite's LIKE ignores ASCII case by default, so
                    // "usa" finds "USA". If several rows match, FirstOrDefault takes the first.
                    // Only the fixed table name of this branch is formatted into the SQL.
                    Countries fl = db.Query<Countries>(string.Format("SELECT * FROM {0} WHERE Name LIKE ?", nameTable), word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                    if (fl == null)
                    {
                        Countries _new = new Countries { Name = word };
                        db.Insert(_new);
                        // last_insert_rowid gives the rowid of the insert just made on this
                        // connection, which becomes the id of the new word.
                        id = db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                    }
                    else
                        id = fl.id;

                    LinksCountries lcountries = new LinksCountries { FilmID = Data.SelectFilmID, CountriesID = id };
                    // A link row is inserted on every pass, so the input "USA, USA" produces two
                    // link rows for the same film and id.
                    db.Insert(lcountries);
                    DetailPage.dbLinksCountries.Add(new DetailPage.LinkData() { FilmID = Data.SelectFilmID, id = id });
                    // The cache check compares names exactly and is case-sensitive, unlike the
                    // LIKE lookup. A word cased differently from a cached one therefore adds a
                    // second entry carrying the same id.
                    if (DetailPage.dbCountries.FirstOrDefault(i => i.Name == word) == null)
                        DetailPage.dbCountries.Add(new DetailPage.WordData() { Name = word, id = id });
                }
                else if (nameTable == "Genres")
                {
                    Genres fg = db.Query<Genres>(string.Format("SELECT * FROM {0} WHERE Name LIKE ?", nameTable), word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                    if (fg == null)
                    {
                        Genres genry = new Genres { Name = word };
                        db.Insert(genry);
                        id = db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                    }
                    else
                        id = fg.id;

                    LinksGenres lGenres = new LinksGenres { FilmID = Data.SelectFilmID, GenresID = id };
                    db.Insert(lGenres);
                    DetailPage.dbLinksGenres.Add(new DetailPage.LinkData() { FilmID = Data.SelectFilmID, id = id });
                    if (DetailPage.dbGenres.FirstOrDefault(i => i.Name == word) == null)
                        DetailPage.dbGenres.Add(new DetailPage.WordData() { Name = word, id = id });
                }
                else if (nameTable == "Directed")
                {
                    Directed fdi = db.Query<Directed>(string.Format("SELECT * FROM {0} WHERE Name LIKE ?", nameTable), word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                    if (fdi == null)
                    {
                        Directed directed = new Directed { Name = word };
                        db.Insert(directed);
                        id = db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                    }
                    else
                        id = fdi.id;

                    LinksDirected lDirected = new LinksDirected { FilmID = Data.SelectFilmID, DirectedID = id };
                    db.Insert(lDirected);
                    DetailPage.dbLinksDirected.Add(new DetailPage.LinkData() { FilmID = Data.SelectFilmID, id = id });
                    if (DetailPage.dbDirected.FirstOrDefault(i => i.Name == word) == null)
                        DetailPage.dbDirected.Add(new DetailPage.WordData() { Name = word, id = id });
                }
                else if (nameTable == "Actors")
                {
                    Actors fac = db.Query<Actors>(string.Format("SELECT * FROM {0} WHERE Name LIKE ?", nameTable), word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                    if (fac == null)
                    {
                        Actors actors = new Actors { Name = word };
                        db.Insert(actors);
                        id = db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                    }
                    else
                        id = fac.id;

                    LinksActors lActors = new LinksActors { FilmID = Data.SelectFilmID, ActorsID = id };
                    db.Insert(lActors);
                    DetailPage.dbLinksActors.Add(new DetailPage.LinkData() { FilmID = Data.SelectFilmID, id = id });
                    // Actors go into dbActors as ActorsData, while the other four tables use
                    // WordData.
                    if (DetailPage.dbActors.FirstOrDefault(i => i.Name == word) == null)
                        DetailPage.dbActors.Add(new DetailPage.ActorsData() { Name = word, id = id });
                }
                else if (nameTable == "Tags")
                {
                    Tags fta = db.Query<Tags>(string.Format("SELECT * FROM {0} WHERE Name LIKE ?", nameTable), word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                    if (fta == null)
                    {
                        Tags tags = new Tags { Name = word };
                        db.Insert(tags);
                        id = db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                    }
                    else
                        id = fta.id;

                    LinksTags lTags = new LinksTags { FilmID = Data.SelectFilmID, TagsID = id };
                    db.Insert(lTags);
                    DetailPage.dbLinksTags.Add(new DetailPage.LinkData() { FilmID = Data.SelectFilmID, id = id });
                    if (DetailPage.dbTags.FirstOrDefault(i => i.Name == word) == null)
                        DetailPage.dbTags.Add(new DetailPage.WordData() { Name = word, id = id });
                }
            }
        }

        #endregion
        /// <summary>
        /// The four info wrappers differ only in the loader method they call. LoadWithCaptcha uses
        /// UTF-8 with a captcha check, Load uses plain UTF-8, and Load1251 decodes with code page
        /// 1251. LoadFilmWithCaptcha adds the captcha check but reads Data.UrlFilm instead of the
        /// urlFilm passed in.
        /// </summary>
        void LoadInfoFilmFromKinopoisk(string urlFilm) => new FilmInfoLoader { page = this, urlFilm = urlFilm }.LoadWithCaptcha();
        void LoadInfoFilmFromImdb(string urlFilm) => new FilmInfoLoader { page = this, urlFilm = urlFilm }.Load();
        void LoadInfoFilmFromKinoNews(string urlFilm) => new FilmInfoLoader { page = this, urlFilm = urlFilm }.Load1251();
        void LoadInfoFilmFromKinorium(string urlFilm) => new FilmInfoLoader { page = this, urlFilm = urlFilm }.LoadFilmWithCaptcha();
        /// <summary>
        /// These wrappers pass the page's htmlFilm to the loader. LoadKinonewsActors reads it to
        /// find the credits link, and the cover handler passes it on to LoadImageFilm.
        /// </summary>
        void staffIMDb() => new FilmPageLoader { page = this, html = htmlFilm }.LoadImdbActors();
        void staffKinoNews() => new FilmPageLoader { page = this, html = htmlFilm }.LoadKinonewsActors();
        void staffKinorium() => new FilmPageLoader { page = this, html = htmlFilm }.LoadCastActors();
        void Client_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e) => new FilmPageLoader { page = this, html = htmlFilm }.OnCoverDownloaded(sender, e);

        /// <summary>
        /// Each instance serves one call. The delegate fields cache a method-group delegate on
        /// first use through the ?? assignment, so repeated subscriptions reuse the same instance.
        /// </summary>
        class FilmInfoLoader
        {
            public string urlFilm;
            public AddEditPage page;
            public EventHandler captchaClosed;
            public Action loadFailed;
            public Action loadFailedPlain;
            public Action loadFailed1251;
            public EventHandler filmCaptchaClosed;
            public Action filmLoadFailed;
            /// <summary>
            /// Fetches urlFilm as UTF-8 and sends the HTML to FillFormFromPage. If a captcha redirect comes
            /// back, the captcha page is shown first.
            /// </summary>
            internal void LoadWithCaptcha()
            {
                var result = Data.ReadUrlPage(urlFilm, Encoding.GetEncoding("utf-8"));
                // A null resp is how ReadUrlPage signals that the fetch failed. In that case only
                // the failure handler runs.
                if (result.resp != null)
                {
                    // Pushing a page and filling the form touch UI, so both are queued on the main
                    // thread.
                    Device.BeginInvokeOnMainThread(async () => {
                        // ResponseUri is the address that finally answered after any redirects, so
                        // a redirect to the captcha path is detected here.
                        if (result.resp.ResponseUri.AbsolutePath == "/showcaptcha")
                        {
                            page.LoadProgress(false);
                            // Reset before showing the captcha, so a true value left from an
                            // earlier captcha cannot trigger the retry. OnCaptchaClosed retries
                            // only if the flag is true again when the page closes.
                            Data.captchaOK = false;
                            YaCaphaPage captchaPage = new YaCaphaPage(result.resp.ResponseUri.AbsoluteUri);
                            captchaPage.Disappearing += captchaClosed ?? (captchaClosed = OnCaptchaClosed);
                            await page.Navigation.PushModalAsync(captchaPage);
                        }
                        else
                            page.FillFormFromPage(result.html);
                    });
                }
                else
                    Device.BeginInvokeOnMainThread(loadFailed ?? (loadFailed = OnLoadFailed));
            }
            /// <summary>
            /// Runs when the modal captcha page disappears. The retry goes through
            /// page.LoadInfoFilm with Data.UrlFilm, not with this loader's urlFilm.
            /// </summary>
            internal void OnCaptchaClosed(object sender, EventArgs e)
            {
                if (Data.captchaOK)
                    page.LoadInfoFilm(Data.UrlFilm);
            }
            internal void OnLoadFailed()
            {
                // Stops the page's progress state before showing the message, which names the site
                // currently selected in pSiteData.
                page.LoadProgress(false);
                DependencyService.Get<IOsAndroid>().ShowMessage("Не удалось получить данные фильма с сайта " + page.pSiteData.SelectedItem.ToString(), 3000);
            }
            /// <summary>
            /// Same as LoadWithCaptcha but with no captcha check: any response goes straight to
            /// FillFormFromPage.
            /// </summary>
            internal void Load()
            {
                var result = Data.ReadUrlPage(urlFilm, Encoding.GetEncoding("utf-8"));
                if (result.resp != null)
                {
                    Device.BeginInvokeOnMainThread(() => { page.FillFormFromPage(result.html); });
                }
                else
                    Device.BeginInvokeOnMainThread(loadFailedPlain ?? (loadFailedPlain = OnLoadFailedPlain));
            }
            internal void OnLoadFailedPlain()
            {
                page.LoadProgress(false);
                DependencyService.Get<IOsAndroid>().ShowMessage("Не удалось получить данные фильма с сайта " + page.pSiteData.SelectedItem.ToString(), 3000);
            }
            internal void Load1251()
            {
                // Decodes the response with code page 1251 rather than UTF-8. Otherwise it behaves
                // like Load, with no captcha check.
                var result = Data.ReadUrlPage(urlFilm, Encoding.GetEncoding(1251));
                if (result.resp != null)
                {
                    Device.BeginInvokeOnMainThread(() => { page.FillFormFromPage(result.html); });
                }
                else
                    Device.BeginInvokeOnMainThread(loadFailed1251 ?? (loadFailed1251 = OnLoadFailed1251));
            }
            internal void OnLoadFailed1251()
            {
                page.LoadProgress(false);
                DependencyService.Get<IOsAndroid>().ShowMessage("Не удалось получить данные фильма с сайта " + page.pSiteData.SelectedItem.ToString(), 3000);
            }
            internal void LoadFilmWithCaptcha()
            {
                // Reads Data.UrlFilm; the urlFilm field set by LoadInfoFilmFromKinorium is not
                // used here.
                var result = Data.ReadUrlPage(Data.UrlFilm, Encoding.GetEncoding("utf-8"));
                if (result.resp != null)
                {
                    Device.BeginInvokeOnMainThread(async () => {
                        if (result.resp.ResponseUri.AbsolutePath == "/showcaptcha")
                        {
                            page.LoadProgress(false);
                            Data.captchaOK = false;
                            YaCaphaPage captchaPage = new YaCaphaPage(result.resp.ResponseUri.AbsoluteUri);
                            captchaPage.Disappearing += filmCaptchaClosed ?? (filmCaptchaClosed = OnFilmCaptchaClosed);
                            await page.Navigation.PushModalAsync(captchaPage);
                        }
                        else
                            page.FillFormFromPage(result.html);
                    });
                }
                else
                    Device.BeginInvokeOnMainThread(filmLoadFailed ?? (filmLoadFailed = OnFilmLoadFailed));
            }
            internal void OnFilmCaptchaClosed(object sender, EventArgs e)
            {
                if (Data.captchaOK)
                    page.LoadInfoFilm(Data.UrlFilm);
            }
            internal void OnFilmLoadFailed()
            {
                page.LoadProgress(false);
                DependencyService.Get<IOsAndroid>().ShowMessage("Не удалось получить данные фильма с сайта " + page.pSiteData.SelectedItem.ToString(), 3000);
            }
        }
        partial class FilmPageLoader
        {
            public AddEditPage page;
            public string html;
            public Action extraAction;
            public Action imdbActorsFailed;
            public Action kinonewsActorsFailed;
            public Action castActorsFailed;
            public DownloadDataCompletedEventHandler coverDownloaded;
            /// <summary>
            /// Builds a credits URL from Data.UrlFilm and fetches it. On success, handler.Apply
            /// runs on the main thread with the result stored in the handler.
            /// </summary>
            internal void LoadImdbActors()
            {
                ImdbCreditsHandler handler = new ImdbCreditsHandler();
                handler.loader = this;
                string url = Regex.Match(Data.UrlFilm, @"(.+)/").Groups[1].ToString() + "/fullcredits?ref_=tt_ov_st_sm";
                handler.result = Data.ReadUrlPage(url, Encoding.GetEncoding("utf-8"));
                if (handler.result.resp != null)
                {
                    Device.BeginInvokeOnMainThread(handler.Apply);
                }
                else
                    Device.BeginInvokeOnMainThread(imdbActorsFailed ?? (imdbActorsFailed = OnImdbActorsFailed));
            }
            /// <summary>
            /// On a failed credits fetch, the actors entry is cleared, leaving no partial text.
            /// </summary>
            internal void OnImdbActorsFailed()
            {
                page.enActors.Text = "";
            }
            internal void LoadKinonewsActors()
            {
                KinonewsCreditsHandler handler = new KinonewsCreditsHandler();
                handler.loader = this;
                // The non-greedy group takes the href of the first anchor with exactly this title
                // and class. If html has no such anchor, the group is empty and only the site root
                // is requested.
                string url = "https://www.kinonews.ru" + Regex.Match(html, "<a href=\"(.+?)\" title=\"Полный список персон\" class=\"red\">").Groups[1].ToString();
                handler.result = Data.ReadUrlPage(url, Encoding.GetEncoding("utf-8"));
                if (handler.result.resp != null)
                {
                    Device.BeginInvokeOnMainThread(handler.Apply);
                }
                else
                    Device.BeginInvokeOnMainThread(kinonewsActorsFailed ?? (kinonewsActorsFailed = OnKinonewsActorsFailed));
            }
            internal void OnKinonewsActorsFailed()
            {
                page.enActors.Text = "";
            }
            internal void LoadCastActors()
            {
                CastPageHandler handler = new CastPageHandler();
                handler.loader = this;
                // "cast/" is appended directly, so Data.UrlFilm must end with a slash for this to
                // form a subpath.
                string url = Data.UrlFilm + "cast/";
                handler.result = Data.ReadUrlPage(url, Encoding.GetEncoding("utf-8"));
                if (handler.result.resp != null)
                {
                    Device.BeginInvokeOnMainThread(handler.Apply);
                }
                else
                    Device.BeginInvokeOnMainThread(castActorsFailed ?? (castActorsFailed = OnCastActorsFailed));
            }
            internal void OnCastActorsFailed()
            {
                page.enActors.Text = "";
            }
            /// <summary>
            /// WebClient completion handler. On error, it shows nocover.png, stops the spinner and
            /// still continues to LoadImageFilm, so the frames load with or without a cover. On
            /// success, SaveCover is started and not awaited.
            /// </summary>
            internal void OnCoverDownloaded(object sender, DownloadDataCompletedEventArgs e)
            {
                if (e.Error != null)
                {
                    page.imgCover.Source = ImageSource.FromFile("nocover.png");
                    page.aiCoverLoad.IsRunning = false;
                    page.LoadImageFilm(html);
                }
                else
                {
                    SaveCover(e.Result.ToArray());
                }
            }
            /// <summary>
            /// The cover steps of LoadCover: compresses the image, shows a 150-unit high preview at
            /// most 110 units wide, stores the bytes under "cover", then goes on to the frames.
            /// </summary>
            internal async Task SaveCover(byte[] data)
            {
                // Compression and resizing run on a background task to keep the UI thread free.
                // Only the control updates are queued to the main thread.
                await Task.Factory.StartNew(() =>
                {
                    var cover = Byte.CompressImageByte(data);
                    // The preview is sized from 150 units times the screen density, giving pixels.
                    // Dividing the resulting pixel width by density converts back to units.
                    var imgData = Byte.ResizeImage(cover, 0, 150 * (float)page.density);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Worked example with density 2: a 300 px wide preview is 150 units and is
                        // capped at 110, while a 180 px preview is 90 units and is used as is.
                        if ((imgData.width / page.density) > 110)
                            page.imgCover.WidthRequest = 110;
                        else
                            page.imgCover.WidthRequest = (imgData.width / page.density);
                        // framesDict keeps the compressed full image, not the resized preview.
                        framesDict["cover"] = cover;
                        // The factory creates a new MemoryStream each time the image source is
                        // read, so the same bytes can be decoded more than once.
                        page.imgCover.Source = ImageSource.FromStream(() => new MemoryStream(imgData.img));
                    });
                });
                // Runs after the background task ends. The main-thread update queued inside it may
                // not have run yet, so the cover can appear after LoadImageFilm has started.
                page.aiCoverLoad.IsRunning = false;
                page.LoadImageFilm(html);
            }
        }
    }
}
