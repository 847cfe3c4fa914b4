/*
 * Searches one of several film sites for the text in the entry, scrapes the returned HTML with
 * regular expressions into a list of Film rows, and hands the chosen film's address back through
 * Data.UrlFilm. The constructor clears Data.UrlFilm, stores the site key and starts a search at
 * once, and the search button repeats it. SearchFilm binds a fresh static collection to the list,
 * downloads the page on a background task and returns to the main thread, where FillSearchResults
 * parses the page for that site and fills the collection. Tapping a row stores its Url in
 * Data.UrlFilm and pops the modal page, so Data.UrlFilm stays empty unless a film was picked.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BoxMovies.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchFilmSitePage : ContentPage
    {
        /// <summary>
        /// One search result row; every field is filled by FillSearchResults, and a field the page
        /// lacks becomes an empty string, because a failed regex group's ToString() returns "".
        /// </summary>
        public class Film
        {
            /// <summary>
            /// Assigned from a URL string, which ImageSource's implicit conversion from string
            /// turns into an image source.
            /// </summary>
            public ImageSource Cover { get; set; }
            public string Name { get; set; }
            public string AltName { get; set; }
            /// <summary>
            /// Either empty or "год " followed by the scraped year text.
            /// </summary>
            public string Year { get; set; }
            public string Url { get; set; }
        }

        /// <summary>
        /// Site key that both SearchFilm and FillSearchResults switch on; a key matching no case
        /// starts no download and adds no rows.
        /// </summary>
        private string site = "";
        public SearchFilmSitePage(string _site, string nameFilm)
        {
            InitializeComponent();
            // Cleared before the first search, so a caller reading it after the page closes gets
            // an empty string unless a row was tapped.
            Data.UrlFilm = "";
            site = _site;
            enSearch.Text = nameFilm;
            SearchFilm(_site);            
        }

        void SearchFilm_Tapped(object sender, EventArgs e)
        {
            SearchFilm(site);
        }

        /// <summary>
        /// Static, so every instance shares it; each search replaces it, and FillSearchResults
        /// compares its argument with it to spot a search that has since been superseded.
        /// </summary>
        public static ObservableCollection<Film> films
        {
            get;
            set;
        }

        private void SearchFilm(string site)
        {
            lbInfo.IsVisible = false;
            // A new collection for every search rather than clearing the old one, which is what
            // lets the reference comparison in FillSearchResults tell searches apart.
            films = new ObservableCollection<Film>();
            lvFilms.BindingContext = films;
            // Captures this search's collection so that the callbacks below carry it to
            // FillSearchResults.
            var searchFilms = films;
            // Stopped by the failure branch, the captcha branch or a current FillSearchResults
            // call.
            ai.IsRunning = true;
            Data.UrlFilm = "";
            switch (site)
            {
                case "kinopoisk.ru":
                    // The download runs on a thread-pool task so the page stays responsive; every
                    // control is then touched only inside BeginInvokeOnMainThread.
                    Task.Factory.StartNew(() =>
                    {
                        // Uri.EscapeDataString percent-encodes the query as UTF-8, so a space
                        // becomes %20.
                        var result = Data.ReadUrlPage("https://www.kinopoisk.ru/s/type/film/list/1/find/" + Uri.EscapeDataString(enSearch.Text), System.Text.Encoding.GetEncoding("utf-8"));
                        // A null response means the site could not be reached; the indicator is
                        // stopped and a three-second message is shown, and lbInfo stays hidden
                        // because FillSearchResults is never called.
                        if (result.resp == null)
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                            {
                                ai.IsRunning = false;
                                Xamarin.Forms.DependencyService.Get<IOsAndroid>().ShowMessage("Не удалось подключится к сайту.", 3000);
                            });
                        else
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                            {
                                // ResponseUri is the address after any redirects, so a search
                                // redirected to /showcaptcha is detected here instead of being
                                // parsed as results.
                                if (result.resp.ResponseUri.AbsolutePath == "/showcaptcha")
                                {
                                    ai.IsRunning = false;
                                    // Reset before the captcha page opens, so only success in this
                                    // round can trigger the repeat search in the handler.
                                    Data.captchaOK = false;
                                    YaCaphaPage page = new YaCaphaPage(result.resp.ResponseUri.AbsoluteUri);
                                    page.Disappearing += (object sender, EventArgs e) =>
                                    {
                                        // The search is repeated only when the captcha page has
                                        // set Data.captchaOK to true; closing it any other way
                                        // leaves the list empty and the indicator stopped.
                                        if (Data.captchaOK)
                                            SearchFilm(site);
                                    };
                                    // The Disappearing handler is attached before the push, so it
                                    // is in place whenever the modal closes.
                                    await Navigation.PushModalAsync(page);
                                }
                                else
                                    FillSearchResults(result.html, searchFilms);
                            });
                    });
                    break;

                case "imdb.com":
                    Task.Factory.StartNew(() =>
                    {
                        var result = Data.ReadUrlPage("https://www.imdb.com/find?s=tt&q=" + Uri.EscapeDataString(enSearch.Text), System.Text.Encoding.GetEncoding("utf-8"));
                        if (result.resp == null)
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                            {
                                ai.IsRunning = false;
                                Xamarin.Forms.DependencyService.Get<IOsAndroid>().ShowMessage("Не удалось подключится к сайту.", 3000);
                            });
                        else Xamarin.Forms.Device.BeginInvokeOnMainThread(() => FillSearchResults(result.html, searchFilms));
                    });
                    break;

                case "kinonews.ru":
                // All three kinonews keys run the same download and the same parsing.
                case "kinonews.ru (кадры)":
                case "kinonews.ru (постеры)":
                    Task.Factory.StartNew(() =>
                    {
                        // This site is read as Windows-1251, so the query is URL-encoded in that
                        // code page as well; the other sites escape the entry text as UTF-8.
                        var encodedQuery = System.Web.HttpUtility.UrlEncode(enSearch.Text, System.Text.Encoding.GetEncoding(1251));
                        var result = Data.ReadUrlPage("https://www.kinonews.ru/search.php?pattern=" + encodedQuery, System.Text.Encoding.GetEncoding(1251));
                        if (result.resp == null)
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                            {
                                ai.IsRunning = false;
                                Xamarin.Forms.DependencyService.Get<IOsAndroid>().ShowMessage("Не удалось подключится к сайту.", 3000);
                            });
                        else Xamarin.Forms.Device.BeginInvokeOnMainThread(() => FillSearchResults(result.html, searchFilms));
                    });
                    break;

                case "kinorium.com":
                // All three kinorium keys run the same download and the same parsing.
                case "kinorium.com (кадры)":
                case "kinorium.com (постеры)":
                    Task.Factory.StartNew(() =>
                    {
                        var result = Data.ReadUrlPage("https://ru.kinorium.com/search/?q=" + Uri.EscapeDataString(enSearch.Text), System.Text.Encoding.GetEncoding("utf-8"));
                        if (result.resp == null)
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                            {
                                ai.IsRunning = false;
                                Xamarin.Forms.DependencyService.Get<IOsAndroid>().ShowMessage("Не удалось подключится к сайту.", 3000);
                            });
                        else Xamarin.Forms.Device.BeginInvokeOnMainThread(() => FillSearchResults(result.html, searchFilms));
                    });
                    break;
            }
            
        }

        private void FillSearchResults(string pageHtml, ObservableCollection<Film> searchFilms)
        {
            // A search started again while this one loaded has bound a new list: this page is
            // dropped, so its films never join the new results.
            if (searchFilms != films)
                return;
            // Reached only for the current search, so a stale page cannot stop the indicator of a
            // newer one.
            ai.IsRunning = false;
            switch (site)
            {
                case "kinopoisk.ru":
                    // Singleline lets the dot match newlines so that one block can span lines, and
                    // the lazy .+? stops at the first clear div, so each match is one film.
                    var kinopoiskMatch = Regex.Match(pageHtml, "<p class=\"pic\">(.+?)<div class=\"clear\"></div>", RegexOptions.Singleline);
                    // NextMatch returns an unsuccessful match once the blocks run out, and its
                    // group then fails, which ends the loop.
                    while (kinopoiskMatch.Groups[1].Success)
                    {
                        var txt = kinopoiskMatch.Groups[1].ToString();
                        var name = Regex.Match(txt, "<p class=\"name\"><.+?data-type=\".+?\">(.+?)</a>");
                        var altname = Regex.Match(txt, "<span class=\"gray\">(.+?),.+?</span>");
                        var yearMatch = Regex.Match(txt, "<span class=\"year\">(.+?)</span>");
                        // The cover path is read from the title attribute, not from src, and the
                        // host is prefixed below.
                        var cover = Regex.Match(txt, "<img class='flap_img' src=\".+?\"  title=\"(.+?)\"");
                        var url = Regex.Match(txt, "data-url=\"(.+?)\"");
                        string _year = "";
                        // The prefix is added only when text was found, so a trimmed " 1999 "
                        // gives "год 1999" and a missing year leaves the field blank.
                        if (yearMatch.Groups[1].ToString().Trim().Length != 0)
                            _year = "год " + WebUtility.HtmlDecode(yearMatch.Groups[1].ToString().Trim());
                        Film film = new Film
                        {
                            Name = WebUtility.HtmlDecode(name.Groups[1].ToString().Trim()),
                            AltName = WebUtility.HtmlDecode(altname.Groups[1].ToString().Trim()),
                            Year = _year,
                            Url = "https://www.kinopoisk.ru" + url.Groups[1].ToString().Trim(),
                            Cover = "https://www.kinopoisk.ru" + cover.Groups[1].ToString().Trim()
                        };
                        films.Add(film);
                        kinopoiskMatch = kinopoiskMatch.NextMatch();
                    }
                    break;


                case "imdb.com":
                    // Each findResult table row is one candidate, and the row's inner HTML is
                    // parsed for the fields.
                    var imdbMatch = Regex.Match(pageHtml, "<tr class=\"findResult.+?\">(.+?)</tr>", RegexOptions.Singleline);
                    while (imdbMatch.Groups[1].Success)
                    {
                        var txt = imdbMatch.Groups[1].ToString();
                        var name = Regex.Match(txt, "<td class=\"result_text\"> <a.+?>(.+?)</a>");
                        var altname = Regex.Match(txt, "aka <i>\"(.+?)\"</i>");
                        // The year is the first four digits in parentheses after the title link,
                        // so "(1999)" yields "1999".
                        var yearMatch = Regex.Match(txt, "<td class=\"result_text\"> <a.+?>.+?</a>.+?\\((\\d\\d\\d\\d)\\)");
                        var cover = Regex.Match(txt, "<td class=\"primary_photo\"> <a.+?><img src=\"(.+?)\"");
                        var url = Regex.Match(txt, "<td class=\"result_text\"> <a href=\"(.+?)\"");
                        string _year = "";
                        if (yearMatch.Groups[1].ToString().Trim().Length != 0)
                            _year = "год " + WebUtility.HtmlDecode(yearMatch.Groups[1].ToString().Trim());
                        // Everything from "_V1_UX" to the end of the address is replaced by the
                        // fixed suffix, so "x_V1_UX32_CR0,0,32,44_AL_.jpg" becomes
                        // "x_V1_UX160_CR0,0,160,220_AL_.jpg"; an address without "_V1_UX" is kept
                        // as it is.
                        var coverUrl = Regex.Replace(cover.Groups[1].ToString().Trim(), "_V1_UX.+", "_V1_UX160_CR0,0,160,220_AL_.jpg");
                        Film film = new Film
                        {
                            Name = WebUtility.HtmlDecode(name.Groups[1].ToString().Trim()),
                            AltName = WebUtility.HtmlDecode(altname.Groups[1].ToString().Trim()),
                            Year = _year,
                            Url = "https://www.imdb.com" + url.Groups[1].ToString().Trim(),
                            Cover = coverUrl
                        };
                        films.Add(film);
                        imdbMatch = imdbMatch.NextMatch();
                    }
                    break;



                case "kinonews.ru":
                case "kinonews.ru (кадры)":
                case "kinonews.ru (постеры)":
                    // Only the section between the films heading and the following games or
                    // persons heading is parsed; if neither heading follows, the match fails,
                    // Groups[1] is empty and no films are added.
                    var result = Regex.Match(pageHtml, "<h2 class=\"new\">Найдено фильмов.+?</h2>(.+?)(<h2 class=\"new\">Найдено игр|<h2 class=\"new\">Найдено персон)", RegexOptions.Singleline);
                    var kinonewsMatch = Regex.Match(result.Groups[1].ToString(), "<tr><td style=\"width:.+?px;\">(.+?)</td></tr>", RegexOptions.Singleline);
                    while (kinonewsMatch.Groups[1].Success)
                    {
                        var txt = kinonewsMatch.Groups[1].ToString();
                        var name = Regex.Match(txt, "<a href=\".+?\" class=\"titlefilm\">(.+?)</a>");
                        // The alternative name is the first parenthesised text after the title
                        // link closes.
                        var altname = Regex.Match(txt, "<a href=\".+?\" class=\"titlefilm\">.+?</a.+?\\((.+?)\\)");
                        // The year is four digits that follow ", " and precede a tag after the
                        // title text.
                        var yearMatch = Regex.Match(txt, "<a href=\".+?\" class=\"titlefilm\">.+?, (\\d{4})<");
                        var cover = Regex.Match(txt, "<img src=\"(.+?)\" width=90");
                        var url = Regex.Match(txt, "<a href=\"(.+?)\" class=\"titlefilm\">");
                        string _year = "";
                        if (yearMatch.Groups[1].ToString().Trim().Length != 0)
                            _year = "год " + WebUtility.HtmlDecode(yearMatch.Groups[1].ToString().Trim());
                        Film film = new Film
                        {
                            Name = WebUtility.HtmlDecode(name.Groups[1].ToString().Trim()),
                            AltName = WebUtility.HtmlDecode(altname.Groups[1].ToString().Trim()),
                            Year = _year,
                            Url = "https://www.kinonews.ru" + url.Groups[1].ToString().Trim(),
                            Cover = "https://www.kinonews.ru" + cover.Groups[1].ToString().Trim()
                        };
                        films.Add(film);
                        kinonewsMatch = kinonewsMatch.NextMatch();
                    }
                    break;


                case "kinorium.com":
                case "kinorium.com (кадры)":
                case "kinorium.com (постеры)":
                    // The greedy (.+) keeps everything before the last person heading, so person
                    // results are cut off; without that heading the match fails, pageHtml becomes
                    // empty and no films are listed.
                    pageHtml = Regex.Match(pageHtml, "(.+)<h1 class='search-page__title-person'>", RegexOptions.Singleline).Groups[1].ToString();
                    var kinoriumMatch = Regex.Match(pageHtml, "<div class='item'>(.+?)<div class='clear'></div>", RegexOptions.Singleline);
                    while (kinoriumMatch.Groups[1].Success)
                    {
                        var txt = kinoriumMatch.Groups[1].ToString();
                        // One small element gives both fields: for "A, B" group 1 is "A" (the
                        // year) and group 2 is " B" (trimmed into AltName), split at the first
                        // comma.
                        var yearMatch = Regex.Match(txt, "<small class='cut_text'>(.+?),(.+?)</small>");
                        var cover = Regex.Match(txt, "<img src='(.+?)'");
                        var link = Regex.Match(txt, "<h3 class='search-page__item-title link-info-movie'.+?> <a href='(.+?)' class='search-page__title-link search-page__item-title-text'>(.+?)</a>");
                        var name = WebUtility.HtmlDecode(link.Groups[2].ToString().Trim());
                        // Tags left inside the title text after decoding are removed, so only
                        // plain text is shown.
                        name = Regex.Replace(name, "<.+?>", "", RegexOptions.Singleline);
                        string year = "";
                        if (yearMatch.Groups[1].ToString().Trim().Length != 0)
                            year = "год " + WebUtility.HtmlDecode(yearMatch.Groups[1].ToString().Trim());
                        Film film = new Film
                        {
                            Name = name,
                            AltName = WebUtility.HtmlDecode(yearMatch.Groups[2].ToString().Trim()),
                            Year = year,
                            Url = "https://ru.kinorium.com" + link.Groups[1].ToString().Trim(),
                            Cover = cover.Groups[1].ToString().Trim()
                        };
                        films.Add(film);
                        kinoriumMatch = kinoriumMatch.NextMatch();
                    }
                    break;


            }            
            // Shown only after a parse that added nothing; the connection-failure branch never
            // calls this method, so the label stays hidden there.
            if (films.Count == 0)
                lbInfo.IsVisible = true;        
        }

        private async void lvFilms_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // The row is read from SelectedItem, and the null check skips the tap when nothing is
            // selected.
            Film film = lvFilms.SelectedItem as Film;
            if (film != null)
            {
                Data.UrlFilm = film.Url;
                // Closes the modal page, after which the caller can read the address just stored
                // in Data.UrlFilm.
                await Navigation.PopModalAsync();
                
            }
        }
    }
}
