using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using SQLite;


using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace BoxMovies.Views
{
    public partial class AddEditPage : ContentPage
    {
        async void ImgCover_LoadData(string html)
        {
            // The year lookup and the actor fetch run on a worker task that is not awaited, so the
            // blocking page read in LoadActors does not hold up the cover download below.
            Task.Factory.StartNew(() =>
            {
                // The lookahead anchors the search at the datePublished block, and the lazy
                // [\d\D]+? takes the first four digits after it. For example, '<div
                // itemprop="datePublished">12 May 1999' gives "1999".
                var year = Regex.Match(html, @"(?=<div itemprop=""datePublished"")[\d\D]+?(\d{4})").Groups[1].ToString();
                // Actors are fetched only when the parsed year is one of the entries in Abouts.
                // Otherwise the actors field is left as it is.
                if(Abouts.FirstOrDefault(i=>i==year)!=null)
                {
                    LoadActors(year);
                }
            });

            // This pattern has two alternatives. Group 1 is the watch-button href and group 2 is
            // the poster image src. Only matches from the second alternative lead to a download.
            var regHref = Regex.Match(html, @"class=""watchBtn"" href=""(.+?)""|(?=<div class=""poster-link""><a)[\d\D]+?<img src=""(.+?)""");

            // The loop runs only when the first match came from the poster alternative. A
            // watch-button match skips cover loading entirely.
            if (regHref.Groups[1].Captures.Count == 0)
            {
                while (regHref.Success)
                {
                    byte[] data = null;
                    if (regHref.Groups[2].ToString().Trim().Length > 0)
                    {
                        string resize_url = regHref.Groups[2].ToString().Trim();
                        string str = "images-na";
                        int index = resize_url.IndexOf(str);
                        if(index>-1)
                        {
                            // The URL is rewritten only when exactly six characters follow
                            // "images-na". One character is kept and the size suffix is appended.
                            // For example, "images-na/abcde" becomes "images-na/UX200.jpg".
                            if(resize_url.Length-(index+str.Length)==6)
                            {
                                resize_url = resize_url.Remove(index + str.Length + 1);
                                resize_url += "UX200.jpg";
                            }
                        }
                        WebClient client = new WebClient();
                        var downloadTask = client.DownloadDataTaskAsync(new Uri(resize_url));
                        // Reading Result blocks the current thread until the whole image has
                        // downloaded.
                        data = downloadTask.Result;
                    }
                    if (data != null)
                    {
                        // The target height of 150 device-independent units is converted to
                        // pixels. At density 2 the thumbnail is 300 px tall.
                        var imgData = Byte.ResizeImage(data, 0, 150 * (float)density);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // The width is capped at 110 units. A 260 px wide thumbnail at density
                            // 2 is 130 units, so it shows at 110.
                            if ((imgData.width / density) > 110)
                                imgCover.WidthRequest = 110;
                            else
                                imgCover.WidthRequest = (imgData.width / density);
                            // The full downloaded bytes are stored under "cover", not the resized
                            // thumbnail.
                            framesDict.Add("cover", data);
                            // FromStream may call the factory more than once, so each call wraps
                            // the thumbnail bytes in a new stream.
                            imgCover.Source = ImageSource.FromStream(() => new MemoryStream(imgData.Item1));
                        });
                    }
                    regHref = regHref.NextMatch();
                    resetReaderWebResponse();
                }
            }

            async Task LoadCover(byte[] data)
            {
                await Task.Factory.StartNew(() =>
                {
                    var imgData = Byte.ResizeImage(data, 0, 150 * (float)density);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if ((imgData.width / density) > 110)
                            imgCover.WidthRequest = 110;
                        else
                            imgCover.WidthRequest = (imgData.width / density);
                        framesDict.Add("cover", data);
                        imgCover.Source = ImageSource.FromStream(() => new MemoryStream(imgData.Item1));
                    });
                });
                // The cover spinner stops only after the resize task has finished. Frame loading
                // then starts from the same page html.
                aiCoverLoad.IsRunning = false;
                LoadImageFilm(html);
            }

            void WebClient_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
            {
                if (e.Error != null)
                {
                    WebClient client = new WebClient();
                    client.DownloadDataAsync(new Uri(urlCoverSmall));
                    client.DownloadDataCompleted += WebClient_DownloadDataCompleted;
                }
                else
                {
                    LoadCover(e.Result.ToArray());
                }
            }
        }
        void LoadActors(string year)
        {
            // The title id is the text between "title/" and the next slash of the film URL. For
            // example, ".../title/tt0133093/" gives "tt0133093".
            string thirdUrl = "http://m.imdb.com/title/" + Regex.Match(Data.UrlFilm, @"title/(.+?)/").Groups[1].ToString().Trim();
            var result = Data.ReadUrlPage(thirdUrl, Encoding.GetEncoding("utf-8"));
            if (result.resp != null)
            {
                // The regex work and the Entry update both run on the UI thread, after the page
                // has been read on the calling thread.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    var actors = "";
                    // The inner match cuts the page down to the cast table. The outer match then
                    // walks the name links inside it.
                    var actorsMatch = Regex.Match(
                        Regex.Match(result.html, @"odd(.+?)</tbody>", RegexOptions.Singleline).Groups[1].ToString(),
                        @"<div class=""name""><a.+?>(.+?)</a>"); int counter = 0;
                    while (actorsMatch.Groups[1].Success)
                    {
                        counter++;
                        // A limit of zero means no limit. The counter is raised before the check,
                        // so a limit of 3 keeps three names and breaks on the fourth.
                        if (counter > SettingApp.loadAllActors_count && SettingApp.loadAllActors_count != 0) break;
                        string actor = WebUtility.HtmlDecode(actorsMatch.Groups[1].ToString().Trim());
                        // Only the first character is upper-cased and the rest keeps its case.
                        actor = actor.Substring(0, 1).ToUpper() + (actor.Length > 1 ? actor.Substring(1) : "");
                        // "..." entries from the list are dropped.
                        if (actor != "...") actors += actor + ", ";
                        actorsMatch = actorsMatch.NextMatch();
                    }
                    // Each name adds ", ". Trim removes the final space and TrimEnd removes the
                    // final comma, so "A, B, " becomes "A, B".
                    enActors.Text = actors.Trim().TrimEnd(new char[] { ',' });
                });
                // Returning here keeps the clearing below from overwriting the list just queued.
                return;
            }
            // If the page could not be read, the actors field is emptied.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                enActors.Text = "";
            });
        }
        void LoadCast(string year)
        {
            // This uses the cast page for filmID. The year argument is not used by the request.
            string thirdUrl = "https://www.kinopoisk.ru/film/" + filmID + "/cast/";
            var result = Data.ReadUrlPage(thirdUrl, Encoding.GetEncoding("utf-8"));
            if (result.resp != null)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    var actors = "";
                    var actorsMatch = Regex.Match(
                        Regex.Match(result.html, @"<a name=""actor""></a>(.+?)(<a name="".+?""></a>|<table)", RegexOptions.Singleline).Groups[1].ToString(),
                        @"<img class=""flap_img"".+?/></a></div>\s+<div class=""info"">\s+<div class=""name""><a.+?>(.+?)</a>");

                    int counter = 0;
                    while (actorsMatch.Groups[1].Success)
                    {
                        counter++;
                        if (counter > SettingApp.loadAllActors_count && SettingApp.loadAllActors_count != 0) break;
                        string actor = WebUtility.HtmlDecode(actorsMatch.Groups[1].ToString().Trim());
                        actor = actor.Substring(0, 1).ToUpper() + (actor.Length > 1 ? actor.Substring(1) : "");
                        if (actor != "...") actors += actor + ", ";
                        actorsMatch = actorsMatch.NextMatch();
                    }
                    enActors.Text = actors.Trim().TrimEnd(new char[] { ',' });
                });
                return;
            }
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                enActors.Text = "";
            });
        }
        void LoadActorsKinoPlease(string year)
        {
            var result = Data.ReadUrlPage(Data.UrlFilm + "cast/", Encoding.GetEncoding("utf-8"));
            if(result.resp!=null)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    var actors = "";
                    var actorsMatch = Regex.Match(
                        Regex.Match(result.html, @"<table class=""cast_list"">(.+?)</table>", RegexOptions.Singleline).Groups[1].ToString(),
                        @"<td class=""primary_photo"">\s+<a.+?\s+><img.+?title=""(.+?)""");

                    int counter = 0;
                    while (actorsMatch.Groups[1].Success)
                    {
                        counter++;
                        if (counter > SettingApp.loadAllActors_count && SettingApp.loadAllActors_count != 0) break;
                        string actor = WebUtility.HtmlDecode(actorsMatch.Groups[1].ToString().Trim());
                        actor = actor.Substring(0, 1).ToUpper() + (actor.Length > 1 ? actor.Substring(1) : "");
                        // Unlike the other sources, this one keeps "..." names.
                        actors += actor + ", ";
                        actorsMatch = actorsMatch.NextMatch();
                    }
                    enActors.Text = actors.Trim().TrimEnd(new char[] { ',' });
                });
                return;
            }
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                enActors.Text = "";
            });
        }
        void LoadActorsAFisha(string year)
        {
            // This page is decoded as code page 1251, not UTF-8.
            var result = Data.ReadUrlPage(Data.UrlFilm + "actors/", Encoding.GetEncoding(1251));
            if (result.resp != null)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    var actors = "";
                    var actorsMatch = Regex.Match(
                        Regex.Match(result.html, @"<div class=""stramplua"">Актеры и роли</div>(.+?)(<hr>|<!--)", RegexOptions.Singleline).Groups[1].ToString(),
                        @"<h3><a href='.+?'>(.+?)</a>");

                    int counter = 0;
                    while (actorsMatch.Groups[1].Success)
                    {
                        counter++;
                        if (counter > SettingApp.loadAllActors_count && SettingApp.loadAllActors_count != 0) break;
                        string actor = WebUtility.HtmlDecode(actorsMatch.Groups[1].ToString().Trim());
                        actor = actor.Substring(0, 1).ToUpper() + (actor.Length > 1 ? actor.Substring(1) : "");
                        actors += actor + ", ";
                        actorsMatch = actorsMatch.NextMatch();
                    }
                    enActors.Text = actors.Trim().TrimEnd(new char[] { ',' });
                });
                return;
            }
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                enActors.Text = "";
            });
        }
        void LoadActorsIvi(string year)
        {
            var result = Data.ReadUrlPage(Data.UrlFilm + "cast", Encoding.GetEncoding("utf-8"));
            if (result.resp != null)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    var actors = "";
                    var actorsMatch = Regex.Match(
                        Regex.Match(result.html, @"<h1 class='cast-page__title'> Актёры </h1>(.+?)<h1 class='cast-page__title'>", RegexOptions.Singleline).Groups[1].ToString(),
                        @"<h5 class='cast-page__item-name' itemprop=""name"">(.+?)</h5>");

                    int counter = 0;
                    while (actorsMatch.Groups[1].Success)
                    {
                        counter++;
                        if (counter > SettingApp.loadAllActors_count && SettingApp.loadAllActors_count != 0) break;
                        string actor = WebUtility.HtmlDecode(actorsMatch.Groups[1].ToString().Trim());
                        actor = actor.Substring(0, 1).ToUpper() + (actor.Length > 1 ? actor.Substring(1) : "");
                        if (actor != "...") actors += actor + ", ";
                        actorsMatch = actorsMatch.NextMatch();
                    }
                    enActors.Text = actors.Trim().TrimEnd(new char[] { ',' });
                });
                return;
            }
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                enActors.Text = "";
            });
        }

        async void LoadImageFilm(string html)
        {
            // The progress indicators are switched on before any source runs. Every exit path
            // below must switch them off again.
            Device.BeginInvokeOnMainThread(() =>
            {
                LoadProgress(true);
                aiStatusImgLoad.IsRunning = true;
            });

            #region Load kinopoisk
            void threadKinoPoisk()
            {
                string url = Data.UrlFilm + "gallery/";
                var result = Data.ReadUrlPage(url, Encoding.GetEncoding("utf-8"));
                Device.BeginInvokeOnMainThread(() =>
                {
                    var htmlFrame = result.html;
                    #region work html
                    // Everything after the gallery wrapper div is kept, so data-photo attributes
                    // earlier in the page are ignored.
                    htmlFrame = Regex.Match(htmlFrame, "<div class=\"gallery_wra.+?\">(.+)", RegexOptions.Singleline).Groups[1].ToString();
                    var match = Regex.Match(htmlFrame, "data-photo='(.+?)'");
                    List<string> list = new List<string>();

                    int counter = 0;
                    // CountAutoImage caps how many frame URLs are collected. The check comes
                    // before the add, so a value of 0 collects none.
                    int countGet = SettingApp.CountAutoImage;
                    while (match.Groups[1].Success)
                    {
                        if (counter >= countGet) break;
                        list.Add(match.Groups[1].ToString().Trim());
                        match = match.NextMatch();
                        counter++;
                    }
                    #endregion
                    LoadFrameKinoPoisk(list);
                });
            }
            #endregion
            #region Load kinopleace
            void threadKinoPleace()
            {
                string url = "https://www.kinopoisk.ru";
                // The greedy ".+" takes the last "series/" or "film/" segment, and slashes are
                // removed. For example, ".../film/301/" gives "301".
                var filID = Regex.Match(Data.UrlFilm, @".+(series|film)/(.+)").Groups[2].ToString().Replace("/", "").Trim();
                url += "/film/" + filID + "/stills/";
                var result = Data.ReadUrlPage(url, Encoding.GetEncoding("utf-8"));
                if (result.resp != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        var htmlFrame = result.html;
                        #region work html
                        var match = Regex.Match(htmlFrame, "__typename\":\"Image\",\".+?\":\"(.+?)\"");

                        int counter = 0;
                        int countGet = SettingApp.CountAutoImage;
                        List<string> list = new List<string>();
                        while (match.Groups[1].Success)
                        {
                            if (counter >= countGet) break;
                            // The captured value has no scheme. Adding "https:" and "/orig" gives
                            // the full-size image URL.
                            string urlImg = "https:" + match.Groups[1].ToString().Trim() + "/orig";
                            list.Add(urlImg);
                            match = match.NextMatch();
                            counter++;
                        }
                        #endregion
                        LoadFrameKinoPoisk(list);
                    });
                    return;
                }
                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadProgress(false);
                    aiStatusImgLoad.IsRunning = false;
                });
            }
            #endregion
            #region Load imdb
            void threadImdb()
            {
                // The id is taken from the page html, not from the film URL. With no id, the
                // indicators are stopped and no request is made.
                var idKey = Regex.Match(html, "title/(.+?)/");
                if (idKey.Success == false)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        LoadProgress(false);
                        aiStatusImgLoad.IsRunning = false;
                    });
                    return;
                }
                string fullUrl = "http://www.imdb.com/title/" + idKey.Groups[1].ToString().Trim() + "/mediaviewer/";
                var result = Data.ReadUrlPage(fullUrl, Encoding.GetEncoding("utf-8"));
                if (result.resp != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        var htmlFrame = result.html;
                        #region work grep html
                        var match = Regex.Match(htmlFrame, "\"src\":\"(.+?)\"");

                        int counter = 0;
                        int countGet = SettingApp.CountAutoImage;
                        List<string> list = new List<string>();
                        while (match.Groups[1].Success)
                        {
                            if (counter >= countGet) break;
                            string urlImg = match.Groups[1].ToString().Trim();
                            list.Add(urlImg);
                            match = match.NextMatch();
                            counter++;
                        }
                        #endregion
                        LoadFrameKinoPoisk(list);
                    });
                    return;
                }
                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadProgress(false);
                    aiStatusImgLoad.IsRunning = false;
                });
            }
            #endregion
            #region Load kinonews
            void threadKinonews()
            {
                // The link is read from the "Все кадры" block. If it is missing, loading stops
                // without a request.
                string mainUrl = Regex.Match(html, "<div class=\"pers-all\"><a href=\"(.+?)\">Все кадры").Groups[1].ToString().Trim();
                if (mainUrl.Length == 0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        LoadProgress(false);
                        aiStatusImgLoad.IsRunning = false;
                    });
                    return;
                }
                mainUrl = "https://www.kinonews.ru" + mainUrl;
                var result = Data.ReadUrlPage(mainUrl, Encoding.GetEncoding(1251));
                if (result.resp != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        var htmlFrame = result.html;
                        #region work grep html
                        var match = Regex.Match(htmlFrame, "<div class=\"main_movies\"><a.+?><img src=\"(.+?)\"");

                        int counter = 0;
                        int countGet = SettingApp.CountAutoImage;
                        List<string> list = new List<string>();
                        while (match.Groups[1].Success)
                        {
                            if (counter >= countGet) break;
                            // The page lists relative thumbnail paths. Removing "thumbs/" and
                            // adding the host gives the full image URL.
                            string urlImg = "https://www.kinonews.ru" + Regex.Replace(match.Groups[1].ToString().Trim(), "thumbs/", "");
                            list.Add(urlImg);
                            match = match.NextMatch();
                            counter++;
                        }
                        #endregion
                        LoadFrameKinoPoisk(list);
                    });
                    return;
                }
                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadProgress(false);
                    aiStatusImgLoad.IsRunning = false;
                });
            }
            #endregion

            void LoadFrameKinoPoisk(List<string> list)
            {
                // For an empty list, no download completion will ever fire. The indicators must be
                // stopped here.
                if (list.Count == 0)
                {
                    LoadProgress(false);
                    aiStatusImgLoad.IsRunning = false;
                    return;
                }
                // Each load replaces the bound collection, so frames from an earlier load are
                // dropped from the view.
                frame = new ObservableCollection<Frame>();
                cvFrames.BindingContext = frame;
                // count is the number of downloads still pending. Each completion, failed or not,
                // lowers it, and the indicators stop when it reaches zero.
                var count = list.Count;
                void threadLoadFrameKinoPoisk(string urlImg)
                {
                    // A placeholder frame in loading state is shown at once, so the layout keeps
                    // one slot per URL in list order.
                    var bind = new Frame();
                    bind.Load = true;
                    bind.CheckVisible = false;
                    bind.Width = widhFrame;
                    frame.Add(bind);
                    ChangeFrame();

                    WebClient client = new WebClient();
                    client.DownloadDataAsync(new Uri(urlImg));
                    client.DownloadDataCompleted += async (o, e) =>
                    {
                        if (e.Error == null)
                        {
                            await Task.Factory.StartNew(() =>
                            {
                                // Frames are compressed before they are stored. The thumbnail is
                                // built from the compressed bytes at 100 units high.
                                var data = Byte.CompressImageByte(e.Result.ToArray());
                                var imgData = Byte.ResizeImage(data, 0, 100 * (float)density);
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    #region List frame plug
                                    // A fresh key is generated for each frame, so frames never
                                    // collide with each other or with "cover" in framesDict.
                                    string key = MyControl.uniqueKeyForDictionary(framesDict, "frame");
                                    framesDict.Add(key, data);
                                    // Portrait frames are narrowed to their thumbnail width.
                                    // Landscape frames keep widhFrame.
                                    if (imgData.height > imgData.width)
                                        bind.Width = (imgData.width / density);
                                    bind.Check = false;
                                    bind.CheckVisible = true;
                                    bind.Load = false;
                                    // Key ties the on-screen frame to its bytes in framesDict.
                                    bind.Key = key;
                                    bind.ImgThumb = ImageSource.FromStream(() => new MemoryStream(imgData.Item1));
                                    #endregion
                                });
                            });
                        }
                        count--;
                        if (count == 0)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                LoadProgress(false);
                                aiStatusImgLoad.IsRunning = false;
                            });
                        }
                    };
                }
                foreach (var urlImg in list)
                {
                    threadLoadFrameKinoPoisk(urlImg);
                }
            }
        }

        /// <summary>
        /// words is split on commas and each part is trimmed. Only the five table names below do
        /// anything; any other name writes nothing.
        /// </summary>
        void SaveDb_bd(string nameTable, string words, ref DetailsSQLite.bd a)
        {
            foreach (var iter in words.Split(','))
            {
                var word = iter.Trim();
                int nameIndificate;
                switch (nameTable)
                {
                    case "Countries":
                        var temdCountries =
                            a.db.Query<Countries>($"SELECT * FROM {nameTable} WHERE Name LIKE ?", word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                        if (temdCountries == null)
                        {
                            Countries temdCountries_n = new Countries
                            {
                                Name = word
                            };
                            a.db.Insert(temdCountries_n);
                            // last_insert_rowid returns the rowid of the row just inserted on this
                            // connection, which is used as the new id.
                            nameIndificate = a.db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                        }
                        else nameIndificate = temdCountries.id;
                        // A link row is inserted even when the word already existed, so the film
                        // is always tied to it.
                        LinksCountries linksCountries = new LinksCountries
                        {
                            FilmID = lastAddID,
                            CountriesID = nameIndificate
                        };
                        a.db.Insert(linksCountries);
                        // The in-memory link list is kept in step with the table, so DetailPage
                        // does not need to reload.
                        DetailPage.dbLinksCountries.Add(new DetailPage.LinkData
                        {
                            FilmID = lastAddID,
                            id = nameIndificate
                        });
                        // The cached word list is matched by exact, case-sensitive name. A word
                        // found through LIKE under other casing is still added here.
                        if (DetailPage.dbCountries.FirstOrDefault(i => i.Name == word) == null)
                            DetailPage.dbCountries.Add(new DetailPage.WordData
                            {
                                Name = word,
                                id = nameIndificate
                            });
                        break;
                    case "Genres":
                        var temdGenres =
                            a.db.Query<Genres>($"SELECT * FROM {nameTable} WHERE Name LIKE ?", word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                        if (temdGenres == null)
                        {
                            Genres temdGenres_n = new Genres
                            {
                                Name = word
                            };
                            a.db.Insert(temdGenres_n);
                            nameIndificate = a.db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                        }
                        else nameIndificate = temdGenres.id;
                        LinksGenres linksGenres = new LinksGenres
                        {
                            FilmID = lastAddID,
                            GenresID = nameIndificate
                        };
                        a.db.Insert(linksGenres);
                        DetailPage.dbLinksGenres.Add(new DetailPage.LinkData
                        {
                            FilmID = lastAddID,
                            id = nameIndificate
                        });
                        if (DetailPage.dbGenres.FirstOrDefault(i => i.Name == word) == null)
                            DetailPage.dbGenres.Add(new DetailPage.WordData
                            {
                                Name = word,
                                id = nameIndificate
                            });
                        break;
                    case "Directed":
                        var temdDirected =
                            a.db.Query<Directed>($"SELECT * FROM {nameTable} WHERE Name LIKE ?", word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                        if (temdDirected == null)
                        {
                            Directed temdDirected_n = new Directed
                            {
                                Name = word
                            };
                            a.db.Insert(temdDirected_n);
                            nameIndificate = a.db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                        }
                        else nameIndificate = temdDirected.id;
                        LinksDirected linksDirected = new LinksDirected
                        {
                            FilmID = lastAddID,
                            DirectedID = nameIndificate
                        };
                        a.db.Insert(linksDirected);
                        DetailPage.dbLinksDirected.Add(new DetailPage.LinkData
                        {
                            FilmID = lastAddID,
                            id = nameIndificate
                        });
                        if (DetailPage.dbDirected.FirstOrDefault(i => i.Name == word) == null)
                            DetailPage.dbDirected.Add(new DetailPage.WordData
                            {
                                Name = word,
                                id = nameIndificate
                            });
                        break;
                    case "Actors":
                        var temdActors =
                            a.db.Query<Actors>($"SELECT * FROM {nameTable} WHERE Name LIKE ?", word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                        if (temdActors == null)
                        {
                            Actors temdActors_n = new Actors
                            {
                                Name = word
                            };
                            a.db.Insert(temdActors_n);
                            nameIndificate = a.db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                        }
                        else nameIndificate = temdActors.id;
                        LinksActors linksActors = new LinksActors
                        {
                            FilmID = lastAddID,
                            ActorsID = nameIndificate
                        };
                        a.db.Insert(linksActors);
                        DetailPage.dbLinksActors.Add(new DetailPage.LinkData
                        {
                            FilmID = lastAddID,
                            id = nameIndificate
                        });
                        if (DetailPage.dbActors.FirstOrDefault(i => i.Name == word) == null)
                            DetailPage.dbActors.Add(new DetailPage.ActorsData
                            {
                                Name = word,
                                id = nameIndificate
                            });
                        break;
                    case "Tags":
                        var temdTags =
                            a.db.Query<Tags>($"SELECT * FROM {nameTable} WHERE Name LIKE ?", word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                        if (temdTags == null)
                        {
                            Tags temdTags_n = new Tags
                            {
                                Name = word
                            };
                            a.db.Insert(temdTags_n);
                            nameIndificate = a.db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                        }
                        else nameIndificate = temdTags.id;
                        LinksTags linkstags = new LinksTags
                        {
                            FilmID = lastAddID,
                            TagsID = nameIndificate
                        };
                        a.db.Insert(linkstags);
                        DetailPage.dbLinksTags.Add(new DetailPage.LinkData
                        {
                            FilmID = lastAddID,
                            id = nameIndificate
                        });
                        if (DetailPage.dbTags.FirstOrDefault(i => i.Name == word) == null)
                            DetailPage.dbTags.Add(new DetailPage.WordData
                            {
                                Name = word,
                                id = nameIndificate
                            });
                        break;
                }
            }
        }
        Stream ImageSourceFunc_coverThumbByte()
        {
            // A new stream is returned on each call, so the image source can read the cover bytes
            // again.
            return new MemoryStream(coverThumbByte);
        }
    }
}
