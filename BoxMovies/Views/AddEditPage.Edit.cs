/*
 * Loads the film chosen by Data.SelectFilmID from the active SQLite base into the edit form, and
 * writes the edited form back to that same row. LoadInfoFilmFromBase reads the Movies row. It
 * splits the stored link string, looks up the location and the five link tables to build
 * comma-separated text, turns the duration from milliseconds into minutes, and unpacks the
 * compressed image dictionary into framesDict and the thumbnail collection. saveFilmBase checks
 * the name and builds a cover thumbnail from framesDict's "cover" entry. It serializes framesDict
 * again, updates the row, replaces every link row for the film, and refreshes the in-memory link
 * caches and the matching list item. Saving relies on framesDict, view and fav as loading and
 * later edits left them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static BoxMovies.Views.DetailPage;

namespace BoxMovies.Views
{
    public partial class AddEditPage : ContentPage
    {
        /// <summary>
        /// Fills every form control from the database row. It returns early, leaving the form
        /// untouched, when the base file is missing or the row no longer exists.
        /// </summary>
        private void LoadInfoFilmFromBase()
        {
            if (!File.Exists(SettingApp.ActiveBasePath))
                return;
            // The connection is disposed at the end of the using block, so every table lookup
            // below must finish inside it.
            using (var db = new SQLite.SQLiteConnection(SettingApp.ActiveBasePath, true))
            {
                // query_only puts this connection in read-only mode, so nothing in the loading
                // path can change the base.
                db.ExecuteScalar<string>("PRAGMA query_only = True");
                
                // Data.SelectFilmID names the film that both loading and saving work on.
                var film = db.Table<Movies>().Where(v => v.id == Data.SelectFilmID).FirstOrDefault();
                if (film == null)
                    return;
                // загружаем данные 
                enName.Text = film.Name;
                enAltName.Text = film.AltName;
                // Picker selection goes through the picker's own item list. A stored year that is
                // not in _year sets SelectedItem to null, which leaves nothing selected.
                if (!string.IsNullOrEmpty(film.Year))
                    pickerYear.SelectedItem = _year.Where(i => i == film.Year).FirstOrDefault();
                // Ratings that are empty show "-" instead of a blank field.
                string IMDb = "-";
                if (!string.IsNullOrEmpty(film.IMDb))
                    IMDb = film.IMDb;
                enRatingI.Text = IMDb;
                string Kinopoisk = "-";
                if (!string.IsNullOrEmpty(film.Kinopoisk))
                    Kinopoisk = film.Kinopoisk;
                enRatingK.Text = Kinopoisk;
                enUrlTrailer.Text = film.TrailerUrl;
                // view and fav hold the flags that saveFilmBase writes back. ShowView and ShowFav
                // only update how they look.
                view = film.Viewed;
                ShowView(film.Viewed);
                fav = film.Favorites;
                ShowFav(film.Favorites);
                ShowRating(film.Rating);
                string description = film.Description.Replace("\u0097", "");
                description = Regex.Replace(description, @"\s{2,}", " ");
                enDesc.Text = description;
                // LinksFilm is read as a run of entries shaped like ['site':'url']. Group 2 is the
                // site and group 3 is the URL. Only the kinopoisk.ru and imdb.com entries fill
                // fields; any other site is ignored.
                var m = Regex.Match(film.LinksFilm, @"(\['(.+?)':'(.+?)'\])");
                while (m.Success)
                {
                    string site = m.Groups[2].ToString();
                    string url = m.Groups[3].ToString();
                    switch (site)
                    {
                        case "kinopoisk.ru":
                            enUrlK.Text = url;
                            break;
                        case "imdb.com":
                            enUrlI.Text = url;
                            break;
                        default:
                            break;
                    }
                    m = m.NextMatch();
                }

                // загружаем данные оставшиеся
                var linkLocated = dbLinksLocated.Where(ll => ll.FilmID == film.id).FirstOrDefault();
                if (linkLocated != null)
                {
                    var located = dbLocated.Where(l => l.id == linkLocated.id).FirstOrDefault();
                    if (located != null)
                        pickerLocate.SelectedItem = _located.Where(i => i == located.Name).FirstOrDefault();
                }
                if (!string.IsNullOrEmpty(film.Resolution))
                    pickerResolution.SelectedItem = _resolution.Where(i => i == film.Resolution).FirstOrDefault();
                if (!string.IsNullOrEmpty(film.VideoQuality))
                    pickerQuality.SelectedItem = _quality.Where(i => i == film.VideoQuality).FirstOrDefault();

                // другие свойства фильма
                dpDate.Date = film.DateAdd;
                enPremWorld.Text = film.WorldPremiere;
                enPremRu.Text = film.RusPremiere;
                enBudget.Text = film.Butget;
                enSborWorld.Text = film.FeesWorld;
                enSborUsa.Text = film.FeesUsa;
                enSborRu.Text = film.FeesRus;
                // links
                var countriesLink = db.Table<LinksCountries>().Where(v => v.FilmID == film.id);
                string StrCountries = "";
                foreach (var link in countriesLink)
                {
                    var countries = db.Table<Countries>().Where(v => v.id == link.CountriesID).FirstOrDefault();
                    StrCountries += countries.Name + ", ";
                }
                enCountry.Text = StrCountries.Trim().Trim(',');
                var genresLink = db.Table<LinksGenres>().Where(v => v.FilmID == film.id);
                string StrGenres = "";
                foreach (var link in genresLink)
                {
                    var genres = db.Table<Genres>().Where(v => v.id == link.GenresID).FirstOrDefault();
                    StrGenres += genres.Name + ", ";
                }
                enGenry.Text = StrGenres.Trim().Trim(',');
                var directedLink = db.Table<LinksDirected>().Where(v => v.FilmID == film.id);
                string StrDirected = "";
                foreach (var link in directedLink)
                {
                    var directed = db.Table<Directed>().Where(v => v.id == link.DirectedID).FirstOrDefault();
                    StrDirected += directed.Name + ", ";
                }
                enDirected.Text = StrDirected.Trim().Trim(',');
                var actorsLink = db.Table<LinksActors>().Where(v => v.FilmID == film.id);
                string StrActors = "";
                foreach (var link in actorsLink)
                {
                    var actors = db.Table<Actors>().Where(v => v.id == link.ActorsID).FirstOrDefault();
                    StrActors += actors.Name + ", ";
                }
                enActors.Text = StrActors.Trim().Trim(',');
                var tagsLink = db.Table<LinksTags>().Where(v => v.FilmID == film.id);
                string StrTags = "";
                foreach (var link in tagsLink)
                {
                    var tags = db.Table<Tags>().Where(v => v.id == link.TagsID).FirstOrDefault();
                    StrTags += tags.Name + ", ";
                }
                enTags.Text = StrTags.Trim().Trim(',');
                try
                {   // пустая строка или 0 — длительность не задана
                    string sTime = film.Duration;
                    // An empty or "0" duration leaves the field blank. Any value that fails to
                    // convert is swallowed by the empty catch, which also leaves it blank.
                    if (sTime != null && sTime.Length > 0 && sTime != "0")
                    {
                        // Duration is stored as milliseconds in invariant culture. For example,
                        // "5400000" gives 90 minutes, and fractional minutes are floored.
                        TimeSpan time = TimeSpan.FromMilliseconds(Convert.ToDouble(sTime, CultureInfo.InvariantCulture));
                        enDuration.Text = Math.Floor(time.TotalMinutes).ToString();
                    }
                }
                catch { }

                // ImagesFilm holds a compressed, binary-serialized dictionary from key to image
                // bytes. When it decompresses to null, framesDict and the frame list are left as
                // they were.
                var bytes = Byte.Decompress(film.ImagesFilm);
                if (bytes != null)
                {
                    frame = new ObservableCollection<Frame>();
                    cvFrames.BindingContext = frame;
                    using (var mem = new MemoryStream(bytes))
                    {
                        // Deserialization runs with FramesBinder as its type binder, and the
                        // result is cast to Dictionary<string, byte[]>.
                        BinaryFormatter binFormatter = new BinaryFormatter { Binder = new FramesBinder() };
                        framesDict = (Dictionary<string, byte[]>)binFormatter.Deserialize(mem);
                        mem.Close();
                        mem.Dispose();
                        foreach (var img in framesDict)
                        {
                            // The "cover" entry goes to the cover image only and is not added to
                            // the frame list. It stays in framesDict, where saveFilmBase later
                            // finds it.
                            if (img.Key == "cover")  // обложка
                            {
                                var imgData = Byte.ResizeImage(img.Value, 0, 150 * (float)density);
                                // The lambda makes a new MemoryStream each time it is called, so
                                // the image source can read the bytes more than once.
                                imgCover.Source = ImageSource.FromStream(() => new MemoryStream(imgData.img));
                                continue;
                            }
                            // Frame thumbnails are resized with a target of 100 scaled by screen
                            // density. Portrait images take their pixel width divided by density,
                            // and all others use the shared frameWidth.
                            var tupleData = Byte.ResizeImage(img.Value, 0, 100 * (float)density);
                            double thumbWidth = frameWidth;
                            if (tupleData.height > tupleData.width)
                            {
                                thumbWidth = (tupleData.width / density);
                            }
                            // tupleData is declared inside the loop, so each Frame's stream lambda
                            // captures its own image bytes.
                            var Img = new Frame
                            {
                                CheckVisible = true,
                                Width = thumbWidth,
                                Key = img.Key,
                                ImgThumb = ImageSource.FromStream(() => new MemoryStream(tupleData.img))
                            };
                            frame.Add(Img);
                        }
                        // The frame strip is shown only when at least one non-cover image was
                        // loaded.
                        if (frame.Count() > 0)
                            cvFrames.IsVisible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Marking the method obsolete makes the compiler warn at its callers and stops
        /// obsolete-member warnings for APIs used inside it.
        /// </summary>
        [Obsolete]
        private async void saveFilmBase()
        {
            if (!File.Exists(SettingApp.ActiveBasePath))
                return;
            // An empty name stops the save. The warning view appears at half opacity and fades to
            // 0 over 1000 ms, and nothing is written.
            bvName.IsVisible = false;
            if (string.IsNullOrEmpty(enName.Text))
            {
                bvName.Opacity = 0.5;
                bvName.IsVisible = true;
                await bvName.FadeTo(0, 1000, Easing.CubicInOut);
                bvName.IsVisible = false;
                return;
            }
            // The connection is not in a using block. The finally below disposes it on every exit
            // path, including the early return when the row is missing.
            var db = new SQLite.SQLiteConnection(SettingApp.ActiveBasePath, true);
            try
            {
                // synchronous = NORMAL lowers how often SQLite syncs to disk for the writes made
                // on this connection.
                db.Execute("PRAGMA synchronous = NORMAL");
                var film = db.Table<Movies>().Where(v => v.id == Data.SelectFilmID).FirstOrDefault();
                if (film == null)
                    return;
                string urlK = "", urlI = "";
                if (!string.IsNullOrEmpty(enUrlK.Text))
                {
                    // The stored link string is the two MyLinq.sOneValue results joined together.
                    // An empty URL field adds an empty string, which drops that site.
                    urlK = MyLinq.sOneValue("kinopoisk.ru", enUrlK.Text);
                }
                if (!string.IsNullOrEmpty(enUrlI.Text))
                {
                    urlI = MyLinq.sOneValue("imdb.com", enUrlI.Text);
                }
                string sLinks = urlK + urlI;
                string Quality = "", Resolution = "";
                if (pickerResolution.SelectedIndex != -1)
                    Resolution = pickerResolution.SelectedItem.ToString();
                if (pickerQuality.SelectedIndex != -1)
                    Quality = pickerQuality.SelectedItem.ToString();

                // Resize the cover to a thumbnail
                float width = 90, height = 126;
                byte[] coverThumbByte = null;
                var image = framesDict.FirstOrDefault(i => i.Key == "cover");
                if (image.Value != null)
                {
                    using (var sKImage = SkiaSharp.SKBitmap.Decode(image.Value))
                    {
                        // Portrait example: 1000×1600 pixels scales to a height of 1600 / (1000 /
                        // 90) = 144. That is more than 135, so the thumbnail is 90×144. At
                        // 1000×1500 the height comes out to exactly 135, so 126 is kept.
                        var y = sKImage.Height;
                        var x = sKImage.Width;
                        // портрет
                        if (y > x)
                        {
                            float scaledHeight = y / (x / width);
                            if (scaledHeight > 135)
                                height = scaledHeight;
                        }
                        else // альбом
                        {
                            // Landscape or square example: 1920×1080 gives a width of 1920 / (1080
                            // / 126) ≈ 224, so the thumbnail is 224×126. A square image stays 126
                            // wide.
                            width = x / (y / height);
                        }
                    }
                    // The bitmap is decoded a second time here, because the first decode was
                    // disposed after its size was measured. It is resized with Lanczos3 and
                    // encoded as PNG for CoverThumb.
                    var scInfo = new SkiaSharp.SKImageInfo((int)width, (int)height);
                    using (var decodedBitmap = SkiaSharp.SKBitmap.Decode(image.Value))
                    using (var resizedBitmap = decodedBitmap.Resize(scInfo, SkiaSharp.SKBitmapResizeMethod.Lanczos3))
                    using (var pngData = resizedBitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                    {
                        using (MemoryStream mem = new MemoryStream())
                        {
                            pngData.SaveTo(mem);
                            coverThumbByte = mem.ToArray();
                        }
                    }
                }
                // Binary formatter
                byte[] framesByteData = null;
                // The whole framesDict, cover included, is serialized and compressed into
                // ImagesFilm. This is the reverse of the unpacking in LoadInfoFilmFromBase.
                using (var mem = new MemoryStream())
                {
                    BinaryFormatter binFormatter = new BinaryFormatter();
                    binFormatter.Serialize(mem, framesDict);
                    framesByteData = Byte.Compress(mem.ToArray());
                }
                // минуты в миллисекунды
                int Time = 0;
                if (!string.IsNullOrEmpty(enDuration.Text))
                    try { Time = Convert.ToInt16(enDuration.Text); Time *= 60000; } catch { }
                string AltName = "";
                if (!string.IsNullOrEmpty(enAltName.Text))
                    AltName = enAltName.Text;
                string RatingK = "";
                if (!string.IsNullOrEmpty(enRatingK.Text))
                    RatingK = enRatingK.Text;
                string RatingI = "";
                if (!string.IsNullOrEmpty(enRatingI.Text))
                    RatingI = enRatingI.Text;
                string Year = "";
                if (pickerYear.SelectedIndex != -1)
                    Year = pickerYear.SelectedItem.ToString();
                string PremWorld = "";
                if (!string.IsNullOrEmpty(enPremWorld.Text))
                    PremWorld = enPremWorld.Text;
                string PremRu = "";
                if (!string.IsNullOrEmpty(enPremRu.Text))
                    PremRu = enPremRu.Text;
                string Budget = "";
                if (!string.IsNullOrEmpty(enBudget.Text))
                    Budget = enBudget.Text;
                string SborWorld = "";
                if (!string.IsNullOrEmpty(enSborWorld.Text))
                    SborWorld = enSborWorld.Text;
                string SborUsa = "";
                if (!string.IsNullOrEmpty(enSborUsa.Text))
                    SborUsa = enSborUsa.Text;
                string SborRu = "";
                if (!string.IsNullOrEmpty(enSborRu.Text))
                    SborRu = enSborRu.Text;
                string Trailer = "";
                if (!string.IsNullOrEmpty(enUrlTrailer.Text))
                    Trailer = enUrlTrailer.Text;
                string description = "";
                if (!string.IsNullOrEmpty(enDesc.Text))
                    description = enDesc.Text;
                string rating = "";
                if (!string.IsNullOrEmpty(lbRating.Text))
                    rating = lbRating.Text;
                film.Name = enName.Text;
                film.AltName = AltName;
                film.Kinopoisk = RatingK;
                film.LinksFilm = sLinks;
                film.IMDb = RatingI;
                film.Year = Year;
                film.WorldPremiere = PremWorld;
                film.RusPremiere = PremRu;
                // Keeps the date chosen in the picker and adds the current time of day. Both are
                // formatted and parsed back with the current culture.
                film.DateAdd = Convert.ToDateTime(dpDate.Date.ToShortDateString() + " " + DateTime.Now.ToLongTimeString());
                film.DateFile = film.DateFile;
                film.Butget = Budget;
                film.FeesWorld = SborWorld;
                film.FeesUsa = SborUsa;
                film.FeesRus = SborRu;
                film.Duration = Time.ToString();
                film.TrailerUrl = Trailer;
                film.Resolution = Resolution;
                film.VideoQuality = Quality;
                film.Description = description;
                film.Rating = rating;
                film.Viewed = view;
                film.Favorites = fav;
                film.FilePath = film.FilePath;
                film.Series = film.Series;
                film.MediaInfo = film.MediaInfo;
                film.CoverThumb = coverThumbByte;
                film.ImagesFilm = framesByteData;
                // The row is updated in place, so its id stays the same and the link tables can
                // point at it again below.
                db.Update(film);

                // Delete Links
                db.Execute("DELETE FROM LinksActors WHERE FilmID=?", Data.SelectFilmID);
                db.Execute("DELETE FROM LinksCountries WHERE FilmID=?", Data.SelectFilmID);
                db.Execute("DELETE FROM LinksDirected WHERE FilmID=?", Data.SelectFilmID);
                db.Execute("DELETE FROM LinksGenres WHERE FilmID=?", Data.SelectFilmID);
                db.Execute("DELETE FROM LinksTags WHERE FilmID=?", Data.SelectFilmID);
                db.Execute("DELETE FROM LinksLocated WHERE FilmID=?", Data.SelectFilmID);
                // ToList copies the matches first, so Remove does not change the collection while
                // it is being enumerated.
                foreach (var i in dbLinksActors.Where(i => i.FilmID == Data.SelectFilmID).ToList())
                    dbLinksActors.Remove(i);
                foreach (var i in dbLinksCountries.Where(i => i.FilmID == Data.SelectFilmID).ToList())
                    dbLinksCountries.Remove(i);
                foreach (var i in dbLinksDirected.Where(i => i.FilmID == Data.SelectFilmID).ToList())
                    dbLinksDirected.Remove(i);
                foreach (var i in dbLinksGenres.Where(i => i.FilmID == Data.SelectFilmID).ToList())
                    dbLinksGenres.Remove(i);
                foreach (var i in dbLinksTags.Where(i => i.FilmID == Data.SelectFilmID).ToList())
                    dbLinksTags.Remove(i);
                foreach (var i in dbLinksLocated.Where(i => i.FilmID == Data.SelectFilmID).ToList())
                    dbLinksLocated.Remove(i);
                // LinkWordsToFilm receives the table name, the comma-separated field text and the
                // open connection by ref. Empty fields create no links.
                if (!string.IsNullOrEmpty(enCountry.Text))
                    LinkWordsToFilm("Countries", enCountry.Text, ref db);
                if (!string.IsNullOrEmpty(enGenry.Text))
                    LinkWordsToFilm("Genres", enGenry.Text, ref db);
                if (!string.IsNullOrEmpty(enDirected.Text))
                    LinkWordsToFilm("Directed", enDirected.Text, ref db);
                if (!string.IsNullOrEmpty(enActors.Text))
                    LinkWordsToFilm("Actors", enActors.Text, ref db);
                if (!string.IsNullOrEmpty(enTags.Text))
                    LinkWordsToFilm("Tags", enTags.Text, ref db);
                if (pickerLocate.SelectedIndex != -1)
                {
                    // The location is found by the picker's display name. If no Located row has
                    // that name, no location link is written.
                    var located = dbLocated.Where(i => i.Name == pickerLocate.SelectedItem.ToString()).FirstOrDefault();
                    if (located != null)
                    {
                        var row = new LinksLocated
                        {
                            FilmID = Data.SelectFilmID,
                            LocatedID = located.id
                        };
                        db.Insert(row);
                        // The new link is also added to dbLinksLocated so the list-item refresh
                        // below finds it without asking the database again.
                        dbLinksLocated.Add(new LinkData
                        {
                            FilmID = Data.SelectFilmID,
                            id = located.id
                        });
                    }
                }
                // Update Object
                var listFilm = films.Where(i => i.Id == Data.SelectFilmID).FirstOrDefault();
                if (listFilm != null)
                {
                    string located = "";
                    var locatedLink = dbLinksLocated.Where(ll => ll.FilmID == film.id).FirstOrDefault();
                    if (locatedLink != null)
                    {
                        var locatedRow = dbLocated.Where(l => l.id == locatedLink.id).FirstOrDefault();
                        if (locatedRow != null)
                            located = locatedRow.Name;
                    }
                    string Info = "";
                    // Info joins the non-empty parts with " / ". For example, year 2010 and
                    // resolution 1080p build "2010 г. / 1080p / ", and the trim steps turn it into
                    // "2010 г. / 1080p ".
                    if (!string.IsNullOrEmpty(Year)) Info += Year + " г. / ";
                    if (!string.IsNullOrEmpty(Resolution)) Info += Resolution + " / ";
                    if (!string.IsNullOrEmpty(Quality)) Info += Quality + " / ";
                    if (!string.IsNullOrEmpty(located)) Info += located + " / ";
                    Info = Info.Trim().TrimEnd('/');
                    listFilm.Info = Info;
                    listFilm.Name = enName.Text;
                    listFilm.AltName = AltName;
                    // A film with no cover in framesDict falls back to nocover.png.
                    listFilm.Cover = coverThumbByte == null ? ImageSource.FromFile("nocover.png") : ImageSource.FromStream(() => new MemoryStream(coverThumbByte));
                }
            }
            finally
            {
                if (db != null)
                    db.Dispose();
            }
            // The success message, the editApplied flag and closing the page are reached only when
            // the update finished without an exception and the row was found.
            DependencyService.Get<IOsAndroid>().ShowMessage("Изменения фильма успешно сохранены.", 3000);
            InfoFilmPage.editApplied = true;
            await Navigation.PopModalAsync();
        }
    }
}
