/*
 * Fills the add/edit page's actors field and frame gallery from film web pages, and links the
 * comma-separated names of a new film to their database rows. Pages are fetched with
 * Data.ReadUrlPage. Any parsing whose result writes to controls runs inside
 * Device.BeginInvokeOnMainThread. LoadImageFilm picks a reader by the site chosen in pSiteData.
 * Each reader turns its page into a list of image URLs capped at SettingApp.CountAutoImage, and
 * LoadFrames downloads these into the shared frame collection and framesDict. LinkWordsToNewFilm
 * writes lookup and link rows and copies them into DetailPage's static lists.
 */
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
        /// <summary>
        /// Reads the cast page for filmID with a blocking call on the calling thread, then moves
        /// the parsing to the main thread because it writes enActors. A null resp counts as a
        /// failed read and clears the field, so actors from an earlier film are not left in place.
        /// </summary>
        void staffKinopoisk()
        {
            // This uses the cast page for filmID.
            string castUrl = "https://www.kinopoisk.ru/film/" + filmID + "/cast/";
            var result = Data.ReadUrlPage(castUrl, Encoding.GetEncoding("utf-8"));
            if (result.resp != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    var actors = "";
                    // Two passes. The outer match cuts out the actors section, from the actor
                    // anchor to the next named anchor or table, so later cast groups are not read.
                    // The inner match then walks each name link inside it. If the section is
                    // absent, Groups[1] is empty and the loop below never runs.
                    var actorsMatch = Regex.Match(
                        Regex.Match(result.html, @"<a name=""actor""></a>(.+?)(<a name="".+?""></a>|<table)", RegexOptions.Singleline).Groups[1].ToString(),
                        @"<img class=""flap_img"".+?/></a></div>\s+<div class=""info"">\s+<div class=""name""><a.+?>(.+?)</a>");

                    int counter = 0;
                    while (actorsMatch.Groups[1].Success)
                    {
                        counter++;
                        // A limit of zero means no limit. With a limit of 3, the fourth match
                        // makes counter 4 and ends the loop, so three names are kept.
                        if (counter > SettingApp.loadAllActors_count && SettingApp.loadAllActors_count != 0) break;
                        string actor = WebUtility.HtmlDecode(actorsMatch.Groups[1].ToString().Trim());
                        // Only the first character is upper-cased and the rest keeps the site's
                        // casing, so "ivan" becomes "Ivan".
                        actor = actor.Substring(0, 1).ToUpper() + (actor.Length > 1 ? actor.Substring(1) : "");
                        // A "..." entry in the cast list is left out.
                        if (actor != "...") actors += actor + ", ";
                        actorsMatch = actorsMatch.NextMatch();
                    }
                    // The built list ends in ", ". Trim drops the space and TrimEnd drops the
                    // comma, so "A, B, " becomes "A, B". No names gives an empty field.
                    enActors.Text = actors.Trim().TrimEnd(',');
                });
                return;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                enActors.Text = "";
            });
        }
        partial class FilmPageLoader
        {
            /// <summary>
            /// Fills the actors field from the IMDb full credits page.
            /// </summary>
            class ImdbCreditsHandler
            {
                /// <summary>
                /// Both loader and result must be set before Apply runs. Apply writes
                /// loader.page.enActors directly and does no thread marshalling of its own.
                /// </summary>
                public FilmPageLoader loader;
                public (string html, HttpWebResponse resp) result;
                internal void Apply()
                {
                    var actors = "";
                    // The outer match keeps only the cast_list table. Each name comes from the
                    // title attribute of the image in a primary_photo cell, not from link text.
                    var actorsMatch = Regex.Match(
                        Regex.Match(result.html, @"<table class=""cast_list"">(.+?)</table>", RegexOptions.Singleline).Groups[1].ToString(),
                        @"<td class=""primary_photo"">\s+<a.+?\s+><img.+?title=""(.+?)""");

                    int counter = 0;
                    while (actorsMatch.Groups[1].Success)
                    {
                        counter++;
                        // Same cap as the other readers: zero keeps every name, and N keeps the
                        // first N.
                        if (counter > SettingApp.loadAllActors_count && SettingApp.loadAllActors_count != 0) break;
                        string actor = WebUtility.HtmlDecode(actorsMatch.Groups[1].ToString().Trim());
                        actor = actor.Substring(0, 1).ToUpper() + (actor.Length > 1 ? actor.Substring(1) : "");
                        // Unlike the cast-page readers, this one does not filter a "..." entry.
                        actors += actor + ", ";
                        actorsMatch = actorsMatch.NextMatch();
                    }
                    // Writes through the loader's page, so this handler fills the same enActors
                    // field as staffKinopoisk.
                    loader.page.enActors.Text = actors.Trim().TrimEnd(',');
                }
            }
            /// <summary>
            /// Fills the actors field from the kinonews persons page.
            /// </summary>
            class KinonewsCreditsHandler
            {
                /// <summary>
                /// Same contract as ImdbCreditsHandler: set loader and result before calling Apply.
                /// </summary>
                public FilmPageLoader loader;
                public (string html, HttpWebResponse resp) result;
                internal void Apply()
                {
                    var actors = "";
                    // The section runs from the actors-and-roles heading to the next hr or HTML
                    // comment. Names are the text of h3 links whose href is single-quoted.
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
                        // No "..." filter here either, so every matched name is listed.
                        actors += actor + ", ";
                        actorsMatch = actorsMatch.NextMatch();
                    }
                    loader.page.enActors.Text = actors.Trim().TrimEnd(',');
                }
            }
            /// <summary>
            /// Fills the actors field from the kinorium cast page.
            /// </summary>
            class CastPageHandler
            {
                /// <summary>
                /// Same contract as the other handlers: loader and result are read by Apply and
                /// must be set first.
                /// </summary>
                public FilmPageLoader loader;
                public (string html, HttpWebResponse resp) result;
                internal void Apply()
                {
                    var actors = "";
                    // The section lies between the actors heading and the next cast-page heading.
                    // A page with no following heading yields no section, and the field ends up
                    // empty.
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
                        // As in staffKinopoisk, a "..." entry is skipped, but it still counts
                        // toward the limit because counter was already raised.
                        if (actor != "...") actors += actor + ", ";
                        actorsMatch = actorsMatch.NextMatch();
                    }
                    loader.page.enActors.Text = actors.Trim().TrimEnd(',');
                }
            }
        }

        /// <summary>
        /// An async void method with no awaits. It returns once a worker task is started, and
        /// readers report back only through main-thread callbacks. The local functions capture
        /// html, the already loaded film page, which the imdb and kinonews readers search for their
        /// links.
        /// </summary>
        async void LoadImageFilm(string html)
        {
            // The busy indicator is switched on before a reader starts. Each reader turns it off
            // again, either through LoadFrames or through its own failure branch.
            Device.BeginInvokeOnMainThread(() =>
            {
                LoadProgress(true);
                aiStatusImgLoad.IsRunning = true;
            });

            // The frames page is read on a worker thread for the site the film came from.
            switch (pSiteData.SelectedItem.ToString())
            {
                case "kinorium.com":
                    Task.Factory.StartNew(threadKinorium);
                    break;
                case "kinopoisk.ru":
                    Task.Factory.StartNew(threadKinopoisk);
                    break;
                case "imdb.com":
                    Task.Factory.StartNew(threadImdb);
                    break;
                case "kinonews.ru":
                    Task.Factory.StartNew(threadKinonews);
                    break;
            }

            #region Load kinorium
            void threadKinorium()
            {
                // The gallery page is Data.UrlFilm with gallery/ appended, so UrlFilm is expected
                // to end in a slash.
                string url = Data.UrlFilm + "gallery/";
                var result = Data.ReadUrlPage(url, Encoding.GetEncoding("utf-8"));
                // This reader has no resp check. The result is always parsed, and an empty gallery
                // gives an empty list that LoadFrames treats as finished.
                Device.BeginInvokeOnMainThread(() =>
                {
                    var htmlFrame = result.html;
                    #region work html
                    // Everything after the opening tag of the gallery wrapper is kept (greedy,
                    // single-line). Each data-photo attribute in that text is one image URL.
                    htmlFrame = Regex.Match(htmlFrame, "<div class=\"gallery_wra.+?\">(.+)", RegexOptions.Singleline).Groups[1].ToString();
                    var match = Regex.Match(htmlFrame, "data-photo='(.+?)'");
                    List<string> list = new List<string>();

                    int counter = 0;
                    int countGet = SettingApp.CountAutoImage;
                    while (match.Groups[1].Success)
                    {
                        // With CountAutoImage set to 5, the sixth match stops the loop. A value of
                        // 0 yields an empty list, so no frames are loaded.
                        if (counter >= countGet) break;
                        list.Add(match.Groups[1].ToString().Trim());
                        match = match.NextMatch();
                        counter++;
                    }
                    #endregion
                    LoadFrames(list);
                });
            }
            #endregion
            #region Load kinopoisk
            void threadKinopoisk()
            {
                string url = "https://www.kinopoisk.ru";
                // The id is whatever follows the last film/ or series/ in UrlFilm, with slashes
                // removed, so ".../film/123/" gives "123". Series pages are still read through the
                // film path.
                var kinopoiskId = Regex.Match(Data.UrlFilm, @".+(series|film)/(.+)").Groups[2].ToString().Replace("/", "").Trim();
                url += "/film/" + kinopoiskId + "/stills/";
                var result = Data.ReadUrlPage(url, Encoding.GetEncoding("utf-8"));
                if (result.resp != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        #region work html
                        // Stills are taken from embedded JSON. For each Image object, the first
                        // string value after its type name is a protocol-relative path, and
                        // "https:" and "/orig" are added to form the URL.
                        var match = Regex.Match(result.html, "__typename\":\"Image\",\".+?\":\"(.+?)\"");

                        int counter = 0;
                        int countGet = SettingApp.CountAutoImage;
                        List<string> list = new List<string>();
                        while (match.Groups[1].Success)
                        {
                            if (counter >= countGet) break;
                            string urlImg = "https:" + match.Groups[1].ToString().Trim() + "/orig";
                            list.Add(urlImg);
                            match = match.NextMatch();
                            counter++;
                        }
                        #endregion
                        LoadFrames(list);
                    });
                    return;
                }
                // On a failed read no frames are loaded, so only the busy state is cleared.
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
                // The title id comes from the first title/ link in the film page html. If there is
                // none, nothing is fetched.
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
                // The media viewer page for that title id is the page searched for image sources.
                string fullUrl = "http://www.imdb.com/title/" + idKey.Groups[1].ToString().Trim() + "/mediaviewer/";
                var result = Data.ReadUrlPage(fullUrl, Encoding.GetEncoding("utf-8"));
                if (result.resp != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        #region work grep html
                        // Every "src" value in the page is taken in document order, up to the cap,
                        // with no further filtering.
                        var match = Regex.Match(result.html, "\"src\":\"(.+?)\"");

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
                        LoadFrames(list);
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
                // The frames page is found through the all-frames link in the film page html. An
                // empty capture means the film page has no such link.
                string framesUrl = Regex.Match(html, "<div class=\"pers-all\"><a href=\"(.+?)\">Все кадры").Groups[1].ToString().Trim();
                if (framesUrl.Length == 0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        LoadProgress(false);
                        aiStatusImgLoad.IsRunning = false;
                    });
                    return;
                }
                framesUrl = "https://www.kinonews.ru" + framesUrl;
                // This site is read with code page 1251 (Windows Cyrillic) rather than UTF-8, as
                // the other readers use.
                var result = Data.ReadUrlPage(framesUrl, Encoding.GetEncoding(1251));
                if (result.resp != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        #region work grep html
                        var match = Regex.Match(result.html, "<div class=\"main_movies\"><a.+?><img src=\"(.+?)\"");

                        int counter = 0;
                        int countGet = SettingApp.CountAutoImage;
                        List<string> list = new List<string>();
                        while (match.Groups[1].Success)
                        {
                            if (counter >= countGet) break;
                            // Links are site-relative thumbnail paths. The host is put in front
                            // and every "thumbs/" is removed, so "/img/thumbs/a.jpg" becomes
                            // "/img/a.jpg" under the site host.
                            string urlImg = "https://www.kinonews.ru" + Regex.Replace(match.Groups[1].ToString().Trim(), "thumbs/", "");
                            list.Add(urlImg);
                            match = match.NextMatch();
                            counter++;
                        }
                        #endregion
                        LoadFrames(list);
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

            // Runs on the main thread, called from the readers' callbacks. An empty list only
            // clears the busy state. Otherwise the frame collection is replaced and rebound to
            // cvFrames, which drops frames from an earlier load, and one download is started per
            // URL.
            void LoadFrames(List<string> list)
            {
                if (list.Count == 0)
                {
                    LoadProgress(false);
                    aiStatusImgLoad.IsRunning = false;
                    return;
                }
                frame = new ObservableCollection<Frame>();
                cvFrames.BindingContext = frame;
                // count holds the downloads still outstanding. The completion that brings it to
                // zero clears the busy state, whether or not its own download succeeded.
                var count = list.Count;
                void threadLoadFrame(string urlImg)
                {
                    // A placeholder is added at once, so the gallery shows a loading cell at
                    // frameWidth before any bytes arrive. The handler captures bind and fills it
                    // in when its download ends.
                    var bind = new Frame();
                    bind.Load = true;
                    bind.CheckVisible = false;
                    bind.Width = frameWidth;
                    frame.Add(bind);
                    ChangeFrame();

                    WebClient client = new WebClient();
                    client.DownloadDataAsync(new Uri(urlImg));
                    // Each download has its own client, and the handler disposes it first because
                    // it serves only this one download.
                    client.DownloadDataCompleted += async (o, e) =>
                    {
                        client.Dispose();
                        // A failed download leaves its placeholder in the loading state but still
                        // counts down below.
                        if (e.Error == null)
                        {
                            // Compression and resizing run on a worker task, and only the bound
                            // values are touched back on the main thread. The await means the UI
                            // update is queued before count is decremented.
                            await Task.Factory.StartNew(() =>
                            {
                                var data = Byte.CompressImageByte(e.Result.ToArray());
                                // The thumbnail is made from the compressed bytes, with 100 scaled
                                // by density. The width test below divides by the same density.
                                var imgData = Byte.ResizeImage(data, 0, 100 * (float)density);
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    #region List frame plug
                                    // The compressed full image, not the thumbnail, is stored in
                                    // framesDict under a fresh key. The key set on bind ties the
                                    // cell to those bytes.
                                    string key = MyControl.uniqueKeyForDictionary(framesDict, "frame");
                                    framesDict.Add(key, data);
                                    // Portrait frames are narrowed to their thumbnail width.
                                    // Landscape frames keep frameWidth.
                                    if (imgData.height > imgData.width)
                                        bind.Width = (imgData.width / density);
                                    // The checkbox is shown, unchecked, only once the image is
                                    // ready, and Load false ends the placeholder state.
                                    bind.Check = false;
                                    bind.CheckVisible = true;
                                    bind.Load = false;
                                    bind.Key = key;
                                    // The stream factory makes a new MemoryStream over the same
                                    // thumbnail bytes each time the source is read.
                                    bind.ImgThumb = ImageSource.FromStream(() => new MemoryStream(imgData.img));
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
                // Downloads start in list order but may finish in any order. Placeholders were
                // added in list order, so the cells keep that order.
                foreach (var urlImg in list)
                {
                    threadLoadFrame(urlImg);
                }
            }
        }

        /// <summary>
        /// words is split on commas and each part is trimmed; empty parts are skipped. Only the five
        /// table names below do anything; any other name writes nothing.
        /// </summary>
        void LinkWordsToNewFilm(string nameTable, string words, ref SQLiteConnection db, ref int lastAddID)
        {
            // Every link row is written with lastAddID as the film id. Neither ref argument is
            // reassigned here.
            foreach (var iter in words.Split(','))
            {
                var word = iter.Trim();
                // For example, "Drama, , Comedy " yields Drama and Comedy, and the blank middle
                // part is skipped.
                if (word.Length == 0)
                    continue;
                int wordId;
                switch (nameTable)
                {
                    case "Countries":
                        // The lookup matches by LIKE, which in SQLite ignores ASCII case and
                        // treats _ as any single character. Apostrophes and square brackets in the
                        // word become _, so they match any character there. The first matching row
                        // is reused.
                        var existingCountry =
                            db.Query<Countries>($"SELECT * FROM {nameTable} WHERE Name LIKE ?", word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                        if (existingCountry == null)
                        {
                            Countries newCountry = new Countries
                            {
                                Name = word
                            };
                            db.Insert(newCountry);
                            // last_insert_rowid is read on the same connection right after the
                            // insert, so it returns the id of the new Countries row.
                            wordId = db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                        }
                        else wordId = existingCountry.id;
                        // A link row is written for every word, even one already linked, so a name
                        // listed twice gives this film two link rows.
                        LinksCountries linksCountries = new LinksCountries
                        {
                            FilmID = lastAddID,
                            CountriesID = wordId
                        };
                        db.Insert(linksCountries);
                        // The same link is also added to DetailPage.dbLinksCountries, without any
                        // duplicate check.
                        DetailPage.dbLinksCountries.Add(new DetailPage.LinkData
                        {
                            FilmID = lastAddID,
                            id = wordId
                        });
                        // The name cache gains an entry only when no entry has exactly this name.
                        // The test is case-sensitive, unlike the LIKE lookup, so an existing
                        // "drama" row matched by "Drama" adds a second cache entry with the same
                        // id.
                        if (DetailPage.dbCountries.FirstOrDefault(i => i.Name == word) == null)
                            DetailPage.dbCountries.Add(new DetailPage.WordData
                            {
                                Name = word,
                                id = wordId
                            });
                        break;
                    case "Genres":
                        var existingGenre =
                            db.Query<Genres>($"SELECT * FROM {nameTable} WHERE Name LIKE ?", word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                        if (existingGenre == null)
                        {
                            Genres newGenre = new Genres
                            {
                                Name = word
                            };
                            db.Insert(newGenre);
                            wordId = db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                        }
                        else wordId = existingGenre.id;
                        LinksGenres linksGenres = new LinksGenres
                        {
                            FilmID = lastAddID,
                            GenresID = wordId
                        };
                        db.Insert(linksGenres);
                        DetailPage.dbLinksGenres.Add(new DetailPage.LinkData
                        {
                            FilmID = lastAddID,
                            id = wordId
                        });
                        if (DetailPage.dbGenres.FirstOrDefault(i => i.Name == word) == null)
                            DetailPage.dbGenres.Add(new DetailPage.WordData
                            {
                                Name = word,
                                id = wordId
                            });
                        break;
                    case "Directed":
                        var existingDirector =
                            db.Query<Directed>($"SELECT * FROM {nameTable} WHERE Name LIKE ?", word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                        if (existingDirector == null)
                        {
                            Directed newDirector = new Directed
                            {
                                Name = word
                            };
                            db.Insert(newDirector);
                            wordId = db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                        }
                        else wordId = existingDirector.id;
                        LinksDirected linksDirected = new LinksDirected
                        {
                            FilmID = lastAddID,
                            DirectedID = wordId
                        };
                        db.Insert(linksDirected);
                        DetailPage.dbLinksDirected.Add(new DetailPage.LinkData
                        {
                            FilmID = lastAddID,
                            id = wordId
                        });
                        if (DetailPage.dbDirected.FirstOrDefault(i => i.Name == word) == null)
                            DetailPage.dbDirected.Add(new DetailPage.WordData
                            {
                                Name = word,
                                id = wordId
                            });
                        break;
                    case "Actors":
                        var existingActor =
                            db.Query<Actors>($"SELECT * FROM {nameTable} WHERE Name LIKE ?", word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                        if (existingActor == null)
                        {
                            Actors newActor = new Actors
                            {
                                Name = word
                            };
                            db.Insert(newActor);
                            wordId = db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                        }
                        else wordId = existingActor.id;
                        LinksActors linksActors = new LinksActors
                        {
                            FilmID = lastAddID,
                            ActorsID = wordId
                        };
                        db.Insert(linksActors);
                        DetailPage.dbLinksActors.Add(new DetailPage.LinkData
                        {
                            FilmID = lastAddID,
                            id = wordId
                        });
                        // The actors cache holds DetailPage.ActorsData entries rather than
                        // WordData, but it uses the same exact-name test.
                        if (DetailPage.dbActors.FirstOrDefault(i => i.Name == word) == null)
                            DetailPage.dbActors.Add(new DetailPage.ActorsData
                            {
                                Name = word,
                                id = wordId
                            });
                        break;
                    case "Tags":
                        var existingTag =
                            db.Query<Tags>($"SELECT * FROM {nameTable} WHERE Name LIKE ?", word.Replace("'", "_").Replace("[", "_").Replace("]", "_")).FirstOrDefault();
                        if (existingTag == null)
                        {
                            Tags newTag = new Tags
                            {
                                Name = word
                            };
                            db.Insert(newTag);
                            wordId = db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                        }
                        else wordId = existingTag.id;
                        LinksTags linkstags = new LinksTags
                        {
                            FilmID = lastAddID,
                            TagsID = wordId
                        };
                        db.Insert(linkstags);
                        DetailPage.dbLinksTags.Add(new DetailPage.LinkData
                        {
                            FilmID = lastAddID,
                            id = wordId
                        });
                        if (DetailPage.dbTags.FirstOrDefault(i => i.Name == word) == null)
                            DetailPage.dbTags.Add(new DetailPage.WordData
                            {
                                Name = word,
                                id = wordId
                            });
                        break;
                }
            }
        }
    }
}
