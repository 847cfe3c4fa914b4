/*
 * Handles the add and edit film page's user actions: it fills a cover and a strip of frames from
 * web downloads, pickers and site searches, tidies typed fields, and saves a new film to the
 * SQLite base. Every picture is kept full-size, after Byte.CompressImageByte, in framesDict under
 * a string key. The cover uses "cover" and frames use generated keys, while the page shows only
 * resized previews whose items carry the same key. addFilmBase reads every field, builds a PNG
 * thumbnail from the cover, and serializes all of framesDict into one blob. It then inserts the
 * Movies row, links lists and location to the new row id, and mirrors the film into DetailPage's
 * in-memory lists.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.Serialization.Formatters.Binary;
using SQLite;

namespace BoxMovies.Views
{
    public partial class AddEditPage : ContentPage
    {
        /// <summary>
        /// Shows a cover from urlCover and then passes html to LoadImageFilm, both when there is no
        /// URL and in each branch of the download handler. The activity indicator and
        /// LoadProgress(true) are switched on first; only the indicator is switched off here.
        /// </summary>
        private void LoadCover(string urlCover, string html)
        {
            aiCoverLoad.IsRunning = true;
            LoadProgress(true);

            // A null or empty URL shows the bundled placeholder and goes straight on to the frames
            // without touching framesDict, so an earlier "cover" entry stays.
            if (string.IsNullOrEmpty(urlCover))
            {
                imgCover.Source = ImageSource.FromFile("nocover.png");
                aiCoverLoad.IsRunning = false;
                LoadImageFilm(html);
            }
            else
            {
                System.Net.WebClient client = new System.Net.WebClient();
                client.DownloadDataAsync(new Uri(urlCover));
                client.DownloadDataCompleted += async (o, e) =>
                {
                    //Если тип прочтенного содержимого не картинка - выходим
                    var contentType = client.ResponseHeaders?["Content-Type"];
                    // The headers are read before the client is disposed; the downloaded bytes
                    // stay available in e.Result.
                    client.Dispose();
                    // A missing Content-Type header does not block decoding; only a header that is
                    // present and does not start with "image", such as "text/html", skips the
                    // cover.
                    if (contentType != null)
                        if (!contentType.StartsWith("image", StringComparison.OrdinalIgnoreCase))
                        {
                            aiCoverLoad.IsRunning = false;
                            LoadImageFilm(html);
                            return;
                        }


                    // On a download error nothing is decoded and the cover picture is left as it
                    // was.
                    if (e.Error == null)
                    {
                        // Compression and resizing run off the UI thread. Because of the await,
                        // the indicator is turned off and LoadImageFilm runs after they finish,
                        // though the queued UI update may still be pending.
                        await Task.Factory.StartNew(() =>
                        {
                            var data = Byte.CompressImageByte(e.Result.ToArray()); //подаем массив byte на конвертацию
                            // The size passed is 150 times density, so dividing the preview's
                            // pixel width by density gives device-independent units.
                            var imgData = Byte.ResizeImage(data, 0, 150 * (float)density); // подаем массив byte для ресайза

                            // для отображения делается в главном потоке
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // The preview width is capped at 110 units. With density 2, a 300
                                // px wide preview gives 150 and is capped to 110, and a 180 px one
                                // gives 90.
                                if ((imgData.width / density) > 110)
                                    imgCover.WidthRequest = 110;
                                else
                                    imgCover.WidthRequest = (imgData.width / density);

                                // The full compressed image, not the preview, is stored under
                                // "cover". This is the entry that later becomes the thumbnail and
                                // is serialized with the frames; it replaces a cover picked meanwhile.
                                framesDict["cover"] = data;

                                imgCover.Source = ImageSource.FromStream(() => new MemoryStream(imgData.img));
                            });
                        });
                    }
                    aiCoverLoad.IsRunning = false;
                    LoadImageFilm(html);
                };
            }
        }


        #region ------ events --------------

        /// <summary>
        /// Keeps only digits and dots, then shows the minute count as hours and minutes in
        /// lbDuration. Setting enDuration.Text can raise this event again, but the repeated pass
        /// finds nothing left to strip.
        /// </summary>
        private void enDuration_TextChanged(object sender, TextChangedEventArgs e)
        {
            enDuration.Text = Regex.Replace(enDuration.Text, "[^0-9.]", "");

            var str = enDuration.Text.Trim();
            // Empty input counts as zero minutes and shows "00:00".
            if (str.Length == 0)
                str = "0";

            try
            {
                // For example, "150" shows 02:30. "1500" is 25 hours, so Days is 1 and the label
                // reads "1 д. 01:00", because hh shows only the hours within a day.
                TimeSpan timeSpan = TimeSpan.FromMinutes(Convert.ToDouble(str));

                if (timeSpan.Days > 0)
                    lbDuration.Text = timeSpan.Days + " д. " + timeSpan.ToString("hh\\:mm");
                else
                    lbDuration.Text = timeSpan.ToString("hh\\:mm");
            } catch {
                lbDuration.Text = "00:00";
            }
        }

        /// <summary>
        /// Событие замены слова на слово с заглавной буквы
        /// </summary>
        private void en_Completed(object sender, EventArgs e)
        {
            // Works for any Editor wired to this handler, since it reads the sender rather than a
            // named control.
            var editor = sender as Editor;

            var text = "";
            // Capitalizes the first letter of each comma-separated entry and drops empty entries,
            // so "drama,, comedy ,x" becomes "Drama, Comedy, X". Each entry is followed by ", ",
            // and the final Trim and TrimEnd remove the last one.
            foreach (var s in editor.Text.Split(','))
            {
                var ss = s.Trim();
                if (ss.Length != 0)
                    text += ss.Substring(0, 1).ToUpper() + (ss.Length > 1 ? ss.Substring(1) : "") + ", ";
            }

            editor.Text = text.Trim().TrimEnd(',');
        }

        /// <summary>
        /// Событие выбора карнинки обложки
        /// </summary>
        async void Cover_Tapped(object sender, EventArgs e)
        {
            // With no stored cover there is nothing to enlarge, because the placeholder picture is
            // never put in framesDict.
            if (!framesDict.ContainsKey("cover"))
                return;

            await Navigation.PushModalAsync(new ShowFramePage(framesDict, "cover"), false);
        }

        /// <summary>
        /// Событие выбора карнинки кадра
        /// </summary>
        async void Frame_Tapped(object sender, EventArgs e)
        {
            // The tapped Image's AutomationId is used as the framesDict key; a null or empty id
            // ignores the tap.
            var i = sender as Image;
            string key = i.AutomationId;

            if (key == null || key.Length == 0)
                return;

            await Navigation.PushModalAsync(new ShowFramePage(framesDict, key), false);
        }

        /// <summary>
        /// Событие выделения всех кадров
        /// </summary>
        private void CheckAllFrame_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // frame stays null until the first frame is added or loaded.
            if (frame is null)
                return;

            foreach (Frame fr in frame)
                fr.Check = CheckAllFrame.IsChecked;
        }

        /// <summary>
        /// Событие удаления отмеченных кадров
        /// </summary>
        private void ClearFrame_Tapped(object sender, EventArgs e)
        {
            if (frame is null)
                return;

            // The checked items are copied first because removing from frame while enumerating it
            // would throw. Each removal also drops the full image from framesDict by the same Key,
            // so deleted frames are not saved.
            var c = new ObservableCollection<Frame>(frame.Where(i => i.Check));
            foreach (Frame fr in c)
            {
                frame.Remove(fr);
                framesDict.Remove(fr.Key);
            }

            // If the box was checked, this raises CheckAllFrame_CheckedChanged, which sets Check
            // to false on the remaining frames.
            CheckAllFrame.IsChecked = false;

            // Hides the strip once the last frame is gone.
            ChangeFrame();
        }




        /// <summary>
        /// выбираем из галерее/иконки/камеры картинку обложки
        /// </summary>        
        async void AddCover_Tapped(object sender, EventArgs e)
        {
            // The using declaration disposes the picked stream when the method ends; a cancelled
            // pick gives a null stream and changes nothing.
            var file = await FilePicker.OpenFile("image/*");
            using var pickedStream = file.stream;

            if (file.stream != null)
            {
                // Сохраняется стрим
                var imgByte = Byte.CompressImageByte(Byte.StreamToByte(file.stream));

                // The picked picture replaces any cover stored earlier, including a downloaded
                // one.
                if (framesDict.ContainsKey("cover"))
                    framesDict["cover"] = imgByte;
                else
                    framesDict.Add("cover", imgByte);


                // Ресайз картики
                var imgData = Byte.ResizeImage(imgByte, 0, 150 * (float)density);

                imgCover.Source = ImageSource.FromStream(() => new MemoryStream(imgData.img));

                // Applies the same 110-unit width cap as the downloaded cover.
                if ((imgData.width / density) > 110)
                    imgCover.WidthRequest = 110;
                else
                    imgCover.WidthRequest = (imgData.width / density);
            }
        }

        /// <summary>
        /// выбираем картинку и добавляем её в кадры
        /// </summary>        
        async void ButtonAddFrame_Clicked(object sender, EventArgs e)
        {
            var file = await FilePicker.OpenFile("image/*");
            using var pickedStream = file.stream;

            if (file.stream != null)
            {
                // The collection is created on first use and bound to cvFrames at that moment.
                if (frame == null)
                {
                    frame = new ObservableCollection<Frame>();
                    cvFrames.BindingContext = frame;
                }

                var imgByte = Byte.CompressImageByte(Byte.StreamToByte(file.stream));
                // The generated key ties the full image in framesDict to its thumbnail item, so
                // viewing and deleting can reach the stored data.
                string fileKey = MyControl.uniqueKeyForDictionary(framesDict, "frame");
                framesDict.Add(fileKey, imgByte);

                // Ресайз картики
                var imgData = Byte.ResizeImage(imgByte, 0, 100 * (float)density);
                // Landscape frames get the common width frameWidth. Portrait frames use their own
                // scaled width, so they are not stretched.
                double width = frameWidth;
                // For example, with density 2 a preview 120 px wide and 200 px tall gets width 60,
                // while a preview wider than it is tall gets frameWidth.
                if (imgData.height > imgData.width)
                    width = (imgData.width / density);


                var imgThumb = new Frame
                {
                    Check = false,
                    CheckVisible = true,
                    Load = false,
                    Key = fileKey,
                    ImgThumb = ImageSource.FromStream(() => new MemoryStream(imgData.img)),
                    Width = width
                };
                frame.Add(imgThumb);

                // Shows the strip if this is the first frame.
                ChangeFrame();
                

                // прокрутка при добавлении в конец списка
                cvFrames.ScrollTo(frame.Count() - 1, -1, ScrollToPosition.MakeVisible, true);                
            }
        }



        /// <summary>
        /// ищем фильм на выбранном сайте и загружаем с него кадры
        /// </summary>        
        private async void ButtonLoadFrame_Clicked(object sender, EventArgs e)
        {
            // A site must be selected and a name entered. An empty name flashes bvName from half
            // opacity to invisible over one second instead of searching.
            bvName.IsVisible = false;
            if (pSiteFrame.SelectedIndex < 0)
                return;

            if (string.IsNullOrEmpty(enName.Text))
            {
                bvName.Opacity = 0.5;
                bvName.IsVisible = true;
                await bvName.FadeTo(0, 1000, Easing.CubicInOut);
                bvName.IsVisible = false;
                return;
            }

            var pageFilmSearch = new SearchFilmSitePage(pSiteFrame.SelectedItem.ToString(), enName.Text);

            // openSearchFilmSitePage is true while the search page is shown, so a repeated tap
            // does not push a second one.
            pageFilmSearch.Appearing += (a, b) => openSearchFilmSitePage = true;
            pageFilmSearch.Disappearing += async (a, b) =>
            {
                openSearchFilmSitePage = false;
                // Frames are loaded only if Data.UrlFilm holds a value when the search page
                // closes.
                if (!string.IsNullOrEmpty(Data.UrlFilm))
                {
                    if (frame == null)
                    {
                        frame = new ObservableCollection<Frame>();
                        cvFrames.BindingContext = frame;
                    }
                        

                    // The count is taken before LoadFramePage opens. A different count when that
                    // page closes means the shared collection changed, so the strip is shown and
                    // scrolled to the last item.
                    int countFrame = frame.Count();

                    LoadFramePage pg = new LoadFramePage(pSiteFrame.SelectedItem.ToString(), Data.UrlFilm);
                    pg.Disappearing += (a, b) =>
                    {
                        if (countFrame != frame.Count())
                        {
                            ChangeFrame();
                            Device.BeginInvokeOnMainThread(() => 
                            {
                                cvFrames.ScrollTo(frame.Count() - 1, -1, ScrollToPosition.MakeVisible, false);
                            });
                        }
                    };

                    await Navigation.PushModalAsync(pg);
                }
            };

            if (!openSearchFilmSitePage)
                await Navigation.PushModalAsync(pageFilmSearch);
        }

        private void ChangeFrame()
        {
            // The strip is visible only when there is at least one frame; null and empty both hide
            // it.
            if (frame == null || frame.Count() == 0)
            {                
                cvFrames.IsVisible = false;
            }
            else
            {
                cvFrames.IsVisible = true;                
            }
        }

        /// <summary>
        /// Добавление или сохранение фильма
        /// </summary>
        [Obsolete]
        private void btnAddSave_Clicked(object sender, EventArgs e)
        {
            // Only "edit" and "add" do anything; any other type value ignores the tap.
            switch (type)
            {
                case "edit":
                    saveFilmBase();
                    break;
                case "add":
                    addFilmBase();
                    break;
            }
        }

        #endregion


        #region ------ base work --------------

        /// <summary>
        /// Добавление фильма в базу
        /// </summary>
        [Obsolete]
        private async void addFilmBase()
        {
            // A missing database file ends the add silently.
            if (!File.Exists(SettingApp.ActiveBasePath))
                return;

            bvName.IsVisible = false;
            if (string.IsNullOrEmpty(enName.Text))
            {
                bvName.Opacity = 0.5;
                bvName.IsVisible = true;
                await bvName.FadeTo(0, 1000, Easing.CubicInOut);
                bvName.IsVisible = false;
                return;
            }

            // One connection is opened per add, and the finally block disposes it on every exit,
            // including when the duplicate prompt is declined.
            var db = new SQLiteConnection(SettingApp.ActiveBasePath, true);

            try
            {
                int lastAddID = 0;

                // NORMAL lets SQLite sync to disk less often than FULL, which speeds up the
                // writes.
                db.Execute("PRAGMA synchronous = NORMAL");

                // проверка дубликата
                string title = enName.Text.Replace("'", "_").Replace("[", "_").Replace("]", "_");
                // With no % in the pattern, LIKE matches the whole name, ignoring case for ASCII
                // letters. The replaced characters become _, which matches any single character,
                // so "Film's" still finds "Film's".
                string queryMovies = "SELECT id, Name FROM Movies WHERE Name LIKE ?";

                var dbs = db.Query<Movies>(queryMovies, title).FirstOrDefault();
                if (dbs != null)
                {
                    // Declining returns without saving; accepting goes on with the insert.
                    bool result = await DisplayAlert("Дубликат фильма", "Фильм с таким названием есть в базе, все равно добавить?", "Да", "Нет");
                    if (!result)
                        return;
                }


                // ссылки на страницы
                string urlK = "", urlI = "";
                if (!string.IsNullOrEmpty(enUrlK.Text))
                    urlK = MyLinq.sOneValue("kinopoisk.ru", enUrlK.Text);

                if (!string.IsNullOrEmpty(enUrlI.Text))
                    urlI = MyLinq.sOneValue("imdb.com", enUrlI.Text);

                // Both site values are joined into one LinksFilm string.
                string links = urlK + urlI;


                // серии
                var serValues = "";
                // Each series entry must hold at least three strings.
                if (dataSeries != null)
                    foreach (string[] s in dataSeries)
                        serValues += MyLinq.sTwoValue(s[0], s[1], s[2]);

                // разрешение и качество
                var resol = "";
                if (pickerResolution.SelectedIndex != -1)
                    resol = pickerResolution.SelectedItem.ToString();

                var quality = "";
                if (pickerQuality.SelectedIndex != -1)
                    quality = pickerQuality.SelectedItem.ToString();


                // кадры
                float maxWidth = 90, maxHeight = 126;
                byte[] imgThumb = null;

                // достаем обложку
                var cover = framesDict.FirstOrDefault(i => i.Key == "cover");               
                // If framesDict has no "cover", FirstOrDefault returns a pair with a null Value
                // and no thumbnail is made.
                if (cover.Value != null)
                {
                    using var bitmap = SKBitmap.Decode(cover.Value);
                    int width = bitmap.Width;
                    int height = bitmap.Height;

                    // For a portrait cover the width becomes 90, and the height keeps the ratio
                    // only if it exceeds 135; otherwise 126 is used. For example, 300×500 gives
                    // scale 3.33 and result 150, so 90×150, while 300×400 gives 120, so 90×126.
                    if (width < height)
                    {
                        float scale = width / maxWidth;                        
                        float result = height / scale;

                        if (result > 135)
                            maxHeight = result;
                    }
                    else
                    {
                        // For a landscape or square cover the height stays 126 and the width keeps
                        // the ratio: 800×600 gives 800/(600/126) ≈ 168, so 168×126.
                        maxWidth = width / (height / maxHeight);
                    }

                    // The float sizes are cast to int, so fractions are truncated.
                    using var resized = bitmap.Resize(new SKImageInfo((int)maxWidth, (int)maxHeight), SKBitmapResizeMethod.Lanczos3);
                    using var data = resized.Encode(SKEncodedImageFormat.Png, 100);
                    using (MemoryStream memStream1 = new MemoryStream())
                    {
                        data.SaveTo(memStream1);
                        imgThumb = memStream1.ToArray();
                    }
                }



                // кадры преобразуем в byte                
                byte[] dictionaryMessage = null;
                // All of framesDict, cover included, is serialized and compressed into the single
                // ImagesFilm blob.
                using (MemoryStream memStream = new MemoryStream())
                {
                    var bf = new BinaryFormatter();
                    bf.Serialize(memStream, framesDict);
                    dictionaryMessage = Byte.Compress(memStream.ToArray());
                }


                // длительность в милисекундах
                int duration = 0;
                // Minutes become milliseconds, so 120 becomes 7,200,000. Text outside the Int16
                // range or containing a dot throws and leaves duration at 0; the largest Int16,
                // 32767, times 60000 still fits an int.
                if (!string.IsNullOrEmpty(enDuration.Text))
                    try
                    {
                        duration = Convert.ToInt16(enDuration.Text);
                        duration *= 60000;
                    } catch { }

                // имя на русском
                string altName = "";
                if (!string.IsNullOrEmpty(enAltName.Text))
                    altName = enAltName.Text;

                // рейтинги 
                string ratingK = "";
                if (!string.IsNullOrEmpty(enRatingK.Text))
                    ratingK = enRatingK.Text;

                string ratingI = "";
                if (!string.IsNullOrEmpty(enRatingI.Text))
                    ratingI = enRatingI.Text;

                // год
                string year = "";
                if (pickerYear.SelectedIndex != -1)
                    year = pickerYear.SelectedItem.ToString();

                //  дата +  премьеры
                string WPremiere = "";
                if (!string.IsNullOrEmpty(enPremWorld.Text))
                    WPremiere = enPremWorld.Text;

                string RPremiere = "";
                if (!string.IsNullOrEmpty(enPremRu.Text))
                    RPremiere = enPremRu.Text;

                // сборы
                string budget = "";
                if (!string.IsNullOrEmpty(enBudget.Text))
                    budget = enBudget.Text;

                string FeesWorld = "";
                if (!string.IsNullOrEmpty(enSborWorld.Text))
                    FeesWorld = enSborWorld.Text;

                string FeesUsa = "";
                if (!string.IsNullOrEmpty(enSborUsa.Text))
                    FeesUsa = enSborUsa.Text;

                string FeesRus = "";
                if (!string.IsNullOrEmpty(enSborRu.Text))
                    FeesRus = enSborRu.Text;

                // трейлер
                string trailerUrl = "";
                if (!string.IsNullOrEmpty(enUrlTrailer.Text))
                    trailerUrl = enUrlTrailer.Text;

                // описание
                string desc = "";
                if (!string.IsNullOrEmpty(enDesc.Text))
                    desc = enDesc.Text;

                // рейтинг
                string rt = "";
                if (!string.IsNullOrEmpty(lbRating.Text))
                    rt = lbRating.Text;


                // регистрируем
                var c = new Movies
                {
                    Name = enName.Text, AltName = altName, Kinopoisk = ratingK, LinksFilm = links, IMDb = ratingI,
                    Year = year, WorldPremiere = WPremiere, RusPremiere = RPremiere, DateAdd = Convert.ToDateTime(dpDate.Date.ToShortDateString() + " " + DateTime.Now.ToLongTimeString()), DateFile = default(DateTime),
                    Butget = budget, FeesWorld = FeesWorld, FeesUsa = FeesUsa, FeesRus = FeesRus, Duration = duration.ToString(), TrailerUrl = trailerUrl, Source = "",
                    Resolution = resol, VideoQuality = quality, Description = desc, Rating = rt, Viewed = view, Favorites = fav, FilePath = "", Series = serValues, MediaInfo = "",
                    CoverThumb = imgThumb, ImagesFilm = dictionaryMessage
                };

                db.Insert(c);

                // The new row id is read on the same connection right after the insert and is used
                // for every link below.
                lastAddID = db.ExecuteScalar<int>("SELECT last_insert_rowid()");

                // Много значений (Страна, жанры и тд)
                if (!string.IsNullOrEmpty(enCountry.Text))
                    LinkWordsToNewFilm("Countries", enCountry.Text, ref db, ref lastAddID);
                // Like countries, each non-empty list field is passed to LinkWordsToNewFilm with
                // its table name and the new id.
                if (!string.IsNullOrEmpty(enGenry.Text))
                    LinkWordsToNewFilm("Genres", enGenry.Text, ref db, ref lastAddID);
                if (!string.IsNullOrEmpty(enDirected.Text))
                    LinkWordsToNewFilm("Directed", enDirected.Text, ref db, ref lastAddID);
                if (!string.IsNullOrEmpty(enActors.Text))
                    LinkWordsToNewFilm("Actors", enActors.Text, ref db, ref lastAddID);
                if (!string.IsNullOrEmpty(enTags.Text))
                    LinkWordsToNewFilm("Tags", enTags.Text, ref db, ref lastAddID);


                // расположение
                var txtLocat = "";
                string idLocat = "";
                if (pickerLocate.SelectedIndex != -1)
                {
                    // The location is matched by name in DetailPage.dbLocated and the first match
                    // is used; with no match, no link is written.
                    var locFirst = (from l in DetailPage.dbLocated where l.Name == pickerLocate.SelectedItem.ToString() select l).FirstOrDefault();
                    if (locFirst != null)
                    {
                        txtLocat = locFirst.Name;
                        idLocat = locFirst.id.ToString();

                        var linkLoc = new LinksLocated() { FilmID = lastAddID, LocatedID = locFirst.id };
                        db.Insert(linkLoc);
                        // Mirrors the new link into DetailPage's in-memory list so it matches the
                        // database.
                        DetailPage.dbLinksLocated.Add(new DetailPage.LinkData { FilmID = lastAddID, id = locFirst.id });
                    }
                }

                // The placeholder is shown when the cover gave no thumbnail.
                var image = ImageSource.FromFile("nocover.png");

                if (imgThumb != null)
                    image = ImageSource.FromStream(() => new MemoryStream(imgThumb));

                var info = "";
                if (!string.IsNullOrEmpty(year)) info += year + " г. / ";
                if (!string.IsNullOrEmpty(resol)) info += resol + " / ";
                if (!string.IsNullOrEmpty(quality)) info += quality + " / ";
                if (!string.IsNullOrEmpty(txtLocat)) info += txtLocat + " / ";
                // For example, year 2010 and resolution 1080p alone give "2010 г. / 1080p / ".
                // Trim leaves "2010 г. / 1080p /", and removing the slash leaves "2010 г. / 1080p
                // " with a trailing space.
                info = info.Trim().TrimEnd('/');


                // The in-memory Film repeats the inserted values, with Id set to the new row id.
                DetailPage.films.Add(new DetailPage.Film
                {
                    Cover = image,                    
                    Id = lastAddID,
                    pathFilm = "",
                    Name = enName.Text, AltName = altName, Year = year,
                    DateAdd = Convert.ToDateTime(dpDate.Date.ToShortDateString() + " " + DateTime.Now.ToLongTimeString()),
                    DateFile = default(DateTime),
                    IMDb = ratingI,
                    KinopoiskRating = ratingK,
                    Resolution = resol,
                    VideoQuality = quality,
                    Series = serValues,
                    Rating = rt,
                    View = view,
                    Fav = fav,
                    Located = idLocat,
                    Info = info
                });
                DependencyService.Get<IOsAndroid>().ShowMessage("Фильм успешно добавлен в базу.", 3000);
                // AddAndSortFilms gets the new id once the film is already in DetailPage.films.
                DetailPage.Instance.AddAndSortFilms(lastAddID);


                // After a successful add the form is reset for the next film.
                ClearDataFilm();
            }
            finally
            {
                // Runs on every exit from the try block, whether it returns early, throws or
                // completes.
                if (db != null)
                    db.Dispose();
            }
        }
        #endregion
    }
}
