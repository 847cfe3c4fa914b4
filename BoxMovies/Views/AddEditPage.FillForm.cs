/*
 * Fills the add/edit form from the HTML of a film page, using the parsing rules for the site
 * chosen in pSiteData. Each of the four site cases pulls values out with regular expressions,
 * decodes HTML entities and writes them into the entry controls. Fields guarded by a length check
 * (budget, grosses, some ratings) keep their old text when nothing is found; the others are
 * overwritten, often with an empty string. When SettingApp.loadAllActors is set, the actor list is
 * left to a background method started with Task.Factory.StartNew. Each case ends with
 * LoadProgress(false) and then the cover: the first three pass an address to LoadCover, while
 * kinorium.com starts its own WebClient download.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static BoxMovies.Data;

namespace BoxMovies.Views
{
    public partial class AddEditPage : ContentPage
    {
		/// <summary>
		/// html is the raw text of the fetched page, and Data.UrlFilm is read as the address it
		/// came from. The site comes from pSiteData.SelectedItem through ToString, so a selection
		/// must exist. A site string other than the four case labels leaves every control as it
		/// was, and only htmlFilm is updated.
		/// </summary>
		void FillFormFromPage(string html)
        {
			string urlSite = pSiteData.SelectedItem.ToString();
			// Keeps the page text in a field, so it is still available after this method returns.
			htmlFilm = html;

			// The labels are matched exactly, so the picker items must be these bare domain
			// strings.
			switch (urlSite)
			{
                case "imdb.com":
                    {
                    #region

                    // Only the imdb.com and kinopoisk.ru cases store the source address, each in
                    // its own entry (enUrlI or enUrlK).
                    enUrlI.Text = Data.UrlFilm;

                    // Takes the h1 text up to its first '<', strips any tags left, decodes
                    // entities, and turns non-breaking spaces into ordinary spaces.
                    enName.Text = WebUtility.HtmlDecode(Regex.Replace(Regex.Match(html, "<div class=\"title_wrapper\">\\s+<h1.+?>(.+?)<").Groups[1].ToString(), "<.+?>", "")).Replace("&nbsp;", "").Trim().Replace("\u00A0", " ");

                    enAltName.Text = WebUtility.HtmlDecode(Regex.Match(html, "<div class=\"originalTitle\">(.+?)<").Groups[1].ToString().Trim().Replace("\u00A0", " "));

                    // The year is read from the "/year/.../" link, so a link like "/year/2010/"
                    // gives "2010", which is then looked up in _year.
                    string year = Regex.Match(html, "<span id=\"titleYear\">\\(<a href=\"/year/(.+?)/").Groups[1].ToString().Trim();
                    // An empty capture leaves the picker alone. A year missing from _year makes
                    // FirstOrDefault return null, and that is what gets assigned.
                    if (!string.IsNullOrEmpty(year))
                        pickerYear.SelectedItem = _year.FirstOrDefault(t => t == year);

                    // The capture stops before the first whitespace followed by '<', so only the
                    // date text on the same run is kept.
                    string prem = Regex.Match(html, "<h4 class=\"inline\">Release Date:</h4>(.+?)\\s+<").Groups[1].ToString().Trim();
                    // Drops every bracketed part, e.g. "1 May 2020 (USA)" becomes "1 May 2020".
                    // For this site the date goes into the Russian premiere entry.
                    enPremRu.Text = Regex.Replace(prem, "\\(.+?\\)", "").Trim();

                    // Budget and the two grosses below are only written when found, so an earlier
                    // value survives a page without them.
                    string budget = Regex.Match(html, "<h4 class=\"inline\">Budget:</h4>(.+?)\\s+<").Groups[1].ToString().Trim();
                    if (budget.Length > 0)
                        enBudget.Text = WebUtility.HtmlDecode(budget.Replace("&nbsp;", " "));

                    // This capture runs to the next '<', so a trailing comma from the page text is
                    // trimmed off.
                    string sborWorld = Regex.Match(html, "<h4 class=\"inline\">Cumulative Worldwide Gross:</h4>(.+?)<").Groups[1].ToString().Trim().TrimEnd(',');
                    if (sborWorld.Length > 0)
                        enSborWorld.Text = WebUtility.HtmlDecode(sborWorld.Replace("&nbsp;", " "));

                    string sborUsa = Regex.Match(html, "<h4 class=\"inline\">Gross USA:</h4>(.+?)\\s+<").Groups[1].ToString().Trim();
                    if (sborUsa.Length > 0)
                        enSborUsa.Text = WebUtility.HtmlDecode(sborUsa.Replace("&nbsp;", " "));


                    // embedUrl holds a path relative to the site, so the site root is put in front
                    // of it.
                    string urlTrailer = Regex.Match(html, "\"embedUrl\": \"(.+?)\"").Groups[1].ToString().Trim();
                    enUrlTrailer.Text = "https://www.imdb.com" + urlTrailer;

                    // The datetime attribute of the time element is stored as it stands, without
                    // turning it into minutes.
                    string duration = Regex.Match(html, "<span class=\"ghost\">.+?<time datetime=\"(.+?)\">").Groups[1].ToString().Trim();
                    enDuration.Text = duration;


                    // A comma decimal separator is turned into a dot, e.g. "7,8" becomes "7.8".
                    string ratingI = Regex.Match(html, "<span itemprop=\"ratingValue\">(.+?)</span>").Groups[1].ToString().Trim().Replace(',', '.');
                    enRatingI.Text = ratingI;


                    // Singleline lets the capture cross line breaks. It is lazy and stops at the
                    // first "</span>" or "<em", so anything after an emphasised part is not
                    // included.
                    string desc = Regex.Match(html, "<h2>Storyline</h2>\\s+<div class=\"inline canwrap\">\\s+<p>\\s+<span>(.+?)(</span>|<em)", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    // Line-break tags become newlines before the general tag strip, so paragraph
                    // breaks survive as text.
                    desc = Regex.Replace(desc, "<br />|<br/>|<br>|<br.+?>", "\n");
                    desc = Regex.Replace(desc, "<.+?>", "", RegexOptions.Singleline);
                    // Removes newlines at the very start, left over when the text began with a
                    // break tag.
                    desc = Regex.Replace(desc, "^\n+", "");
                    enDesc.Text = WebUtility.HtmlDecode(desc);

                    #region Countrys
                    string Countrys1 = "";

                    // Two-step match: the outer pattern isolates the block after the "Countr..."
                    // heading up to the next "</div>", and the inner pattern walks each link text
                    // in it. If the block is absent the inner input is empty, the loop never runs
                    // and the entry is cleared.
                    Match m1 = Regex.Match(Regex.Match(html, "<h4 class=\"inline\">Countr.+?</h4>(.+?)</div>", RegexOptions.Singleline).Groups[1].ToString(), ">(.+?)</a>");
                    while (m1.Groups[1].Success)
                    {
                        string item = WebUtility.HtmlDecode(m1.Groups[1].ToString().Trim());
                        // Upper-cases only the first character and keeps the rest, e.g. "france"
                        // gives "France".
                        item = item.Substring(0, 1).ToUpper() + (item.Length > 1 ? item.Substring(1) : "");

                        // A "..." link text is dropped, so it never appears in the joined list.
                        if (item != "...")
                            Countrys1 += item + ", ";

                        m1 = m1.NextMatch();
                    }
                    // Each item is added with ", ", so "France, Italy, " becomes "France, Italy,"
                    // after Trim and "France, Italy" after TrimEnd.
                    enCountry.Text = Countrys1.Trim().TrimEnd(',');
                    #endregion

                    #region generi
                    string generi1 = "";

                    // Same two-step pattern as countries, applied to the block after the
                    // "Genre..." heading.
                    Match m2 = Regex.Match(Regex.Match(html, "<h4 class=\"inline\">Genre.+?</h4>(.+?)</div>", RegexOptions.Singleline).Groups[1].ToString(), ">(.+?)</a>");
                    while (m2.Groups[1].Success)
                    {
                        string item = WebUtility.HtmlDecode(m2.Groups[1].ToString().Trim());
                        item = item.Substring(0, 1).ToUpper() + (item.Length > 1 ? item.Substring(1) : "");

                        if (item != "...")
                            generi1 += item + ", ";

                        m2 = m2.NextMatch();
                    }
                    enGenry.Text = generi1.Trim().TrimEnd(',');
                    #endregion

                    #region Rejisser
                    string Directed1 = "";

                    // Same two-step pattern for directors, but here every link text is kept,
                    // including "...".
                    Match m3 = Regex.Match(Regex.Match(html, "<h4 class=\"inline\">Director.+?</h4>(.+?)</div>", RegexOptions.Singleline).Groups[1].ToString(), ">(.+?)</a>");
                    while (m3.Groups[1].Success)
                    {
                        string item = WebUtility.HtmlDecode(m3.Groups[1].ToString().Trim());
                        item = item.Substring(0, 1).ToUpper() + (item.Length > 1 ? item.Substring(1) : "");

                        Directed1 += item + ", ";

                        m3 = m3.NextMatch();
                    }
                    enDirected.Text = Directed1.Trim().TrimEnd(',');
                    #endregion

                    // With loadAllActors set, the full cast is fetched by staffIMDb instead of
                    // being read from this page.
                    if (SettingApp.loadAllActors)
                    {
                        // A Russian "please wait" message stays in the actors entry until it is
                        // replaced.
                        enActors.Text = "Получение списка актеров, ждите...";

                        // The task is not awaited, so this method goes on to LoadProgress and the
                        // cover while staffIMDb runs.
                        Task.Factory.StartNew(staffIMDb);
                    }
					else
					{
                        #region Actors
                        string Actors1 = "";

                        // Actor names come from the title attribute of the image in each
                        // "primary_photo" cell of the cast table.
                        Match m4 = Regex.Match(Regex.Match(html, "<table class=\"cast_list\"> (.+?)</table>", RegexOptions.Singleline).Groups[1].ToString(), "<td class=\"primary_photo\">\\s+<a.+?\\s+><img.+?title=\"(.+?)\"");
                        while (m4.Groups[1].Success)
                        {
                            string item = WebUtility.HtmlDecode(m4.Groups[1].ToString().Trim());
                            item = item.Substring(0, 1).ToUpper() + (item.Length > 1 ? item.Substring(1) : "");

                            Actors1 += item + ", ";

                            m4 = m4.NextMatch();
                        }
                        enActors.Text = Actors1.Trim().TrimEnd(',');
                        #endregion
                    }

                    // Called before the cover step, so the text fields are finished by the time
                    // the cover is requested.
                    LoadProgress(false);

                    // The cover address is the page's image_src link, and the full html is passed
                    // along with it.
                    LoadCover(Regex.Match(html, "<link rel='image_src' href=\"(.+?)\">").Groups[1].ToString().Trim(), html);

                    #endregion
                    }
                    break;
				case "kinopoisk.ru":
                    {
                    #region

                    // Takes what follows "film/" or "series/" and removes slashes, e.g.
                    // ".../film/12345/" gives "12345". The id is reused below for the trailer and
                    // cover addresses.
                    filmID = Regex.Match(Data.UrlFilm, ".+(series|film)/(.+)").Groups[2].ToString().Replace("/", "").Trim();

                    enUrlK.Text = Data.UrlFilm;

                    // The name ends at either "</span>" or "</h1>", whichever comes first;
                    // Singleline lets it cross line breaks.
                    string name = Regex.Match(html, "<h1.+?itemProp=\"name\">(.+?)(</span>|</h1>)", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    // Removes HTML comments ("<!-...->") as well as tags, so nothing but text is
                    // left in the name.
                    name = Regex.Replace(name, "<!-.+?->|<.+?>", "");
                    enName.Text = WebUtility.HtmlDecode(name).Replace("\u00A0", " ");

                    // The alternative name is the first span after the closing h1.
                    string subName = Regex.Match(html, "</h1>.+?<span class=\".+?\">(.+?)</span>", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    enAltName.Text = WebUtility.HtmlDecode(subName).Replace("\u00A0", " ");

                    // The year is the first link after the "Год производства" label.
                    string year = Regex.Match(html, "Год производства</div><.+?><a.+?>(.+?)</a>").Groups[1].ToString().Trim();
					if (!string.IsNullOrEmpty(year))
						pickerYear.SelectedItem = _year.FirstOrDefault(t => t == year);

                    string premWorld = Regex.Match(html, "Премьера в мире</div><.+?><a.+?>(.+?)</a>").Groups[1].ToString().Trim();
                    enPremWorld.Text = premWorld;

                    string premRu = Regex.Match(html, "Премьера в России</div><.+?><a.+?>(.+?)</a>").Groups[1].ToString().Trim();
                    enPremRu.Text = premRu;

                    // Budget, grosses and their kin all use the same three steps: capture the
                    // cell, strip tags, then drop text up to an '='.
                    string budget = Regex.Match(html, "Бюджет</div><div.+?>(.+?)</div>", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    budget = Regex.Replace(budget, "<.+?>", "");
                    // Each lazy ".+?=" match ends at an '=', and Replace removes them all, so only
                    // the text after the last '=' stays: "a = b = c" becomes " c" before Trim.
                    budget = Regex.Replace(budget, ".+?\\=", "");
                    if (budget.Length > 0)
                        enBudget.Text = WebUtility.HtmlDecode(budget.Replace("&nbsp;", " ").Trim());

                    // This capture ends at "</a>", not at "</div>" as in the other money cells.
                    string sborWorld = Regex.Match(html, "Сборы в мире</div><div.+?>(.+?)</a>", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    sborWorld = Regex.Replace(sborWorld, "<.+?>", "");
                    sborWorld = Regex.Replace(sborWorld, ".+?\\=", "");
                    if (sborWorld.Length > 0)
                        enSborWorld.Text = WebUtility.HtmlDecode(sborWorld.Replace("&nbsp;", " ").Trim());

                    string sborUsa = Regex.Match(html, "Сборы в США</div><div.+?>(.+?)</div>", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    sborUsa = Regex.Replace(sborUsa, "<.+?>", "");
                    sborUsa = Regex.Replace(sborUsa, ".+?\\=", "");
                    if (sborUsa.Length > 0)
                        enSborUsa.Text = WebUtility.HtmlDecode(sborUsa.Replace("&nbsp;", " ").Trim());

                    string sborRu = Regex.Match(html, "Сборы в России</div><div.+?>(.+?)</div>", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    sborRu = Regex.Replace(sborRu, "<.+?>", "");
                    sborRu = Regex.Replace(sborRu, ".+?\\=", "");
                    if (sborRu.Length > 0)
                        enSborRu.Text = WebUtility.HtmlDecode(sborRu.Replace("&nbsp;", " ").Trim());

                    // The trailer address is built from filmID rather than read from the page.
                    enUrlTrailer.Text = "https://www.kinopoisk.ru/film/" + filmID + "/video/";

                    // The pattern expects the value to be followed by five closing divs in a row.
                    string duration = Regex.Match(html, "Время</div><div.+?><div.+?>(.+?)</div></div></div></div></div>").Groups[1].ToString().Trim();
                    // When text follows "мин", only the part before it is kept; otherwise the raw
                    // cell text is used as is.
                    Match durationM = Regex.Match(duration, "(.+?)мин.+");
                    if (durationM.Success)
                        duration = durationM.Groups[1].ToString().Trim();

                    enDuration.Text = duration;

                    // Both ratings come from the same JSON fragment, and only when the imdb value
                    // is marked "isActive":true. Group 1 is the imdb value, group 2 the kinopoisk
                    // value.
                    string ratingI = Regex.Match(html, "\"imdb\":{\"__typename\":\"RatingValue\",\"value\":(.+?),\"count\":.+?,\"isActive\":true},\"kinopoisk\":{\"__typename\":\"RatingValue\",\"value\":(.+?),").Groups[1].ToString().Trim();
                    string ratingK = Regex.Match(html, "\"imdb\":{\"__typename\":\"RatingValue\",\"value\":(.+?),\"count\":.+?,\"isActive\":true},\"kinopoisk\":{\"__typename\":\"RatingValue\",\"value\":(.+?),").Groups[2].ToString().Trim();
                    // Removes comments, tags and colons that could sit in the captured value.
                    ratingI = Regex.Replace(ratingI, "<!-.+?->|<.+?>|:", "");
                    // "7.8" has more than one character and matches "(\d+)\.(\d)" to give "7.8". A
                    // bare "7" is one character and becomes "7.0". An empty value leaves the entry
                    // unchanged.
                    if (ratingI.Length > 1)
                        enRatingI.Text = Regex.Match(ratingI, "(\\d+)\\.(\\d)").ToString();
                    else if (ratingI.Length == 1)
                        enRatingI.Text = ratingI + ".0";

                    // Keeps two decimals, e.g. "7.654" gives "7.65". A value without two decimals,
                    // such as "8", does not match, and Match.ToString() gives an empty string.
                    if (ratingK.Length > 0)
                        enRatingK.Text = Regex.Match(ratingK, "(\\d+)\\.(\\d\\d)").ToString();

                    // The JSON "synopsis" is used first, and "description" only when the synopsis
                    // is missing or empty.
                    string desc = Regex.Match(html, "\"synopsis\":\"(.+?)\"", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    if (string.IsNullOrEmpty(desc))
                        desc = Regex.Match(html, "\"description\":\"(.+?)\"", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    // Literal "\n" escape sequences in the JSON text are turned into real newlines
                    // along with the break tags.
                    desc = Regex.Replace(desc, "<br />\\s+<br />|<br>\\s+<br>|<br>|<br />|\\\\n", "\n");
                    // Collapses runs of newlines, so a paragraph break shows as a single newline.
                    desc = Regex.Replace(desc, "\\n{2,}", "\n");
                    // These numeric entities are replaced by hand before HtmlDecode, which would
                    // otherwise decode them to their raw code points instead of "..." and "-".
                    desc = Regex.Replace(desc, "&#133;", "...");
                    desc = Regex.Replace(desc, "&#151;", "-");
                    enDesc.Text = WebUtility.HtmlDecode(desc);

                    // Each list is found by the text of its label, up to the next "</div>", and
                    // then walked link by link with the same loop as the imdb.com lists.
                    string Countrys = "Страна</div>(.+?)</div>";
                    string rgxCountrys = "<a.+?>(.+?)</a>";
                    string Countrys1 = "";

                    Match m1 = Regex.Match(Regex.Match(html, Countrys, RegexOptions.Singleline).Groups[1].ToString(), rgxCountrys);
                    while (m1.Groups[1].Success)
                    {
                        string item = WebUtility.HtmlDecode(m1.Groups[1].ToString().Trim());
                        item = item.Substring(0, 1).ToUpper() + (item.Length > 1 ? item.Substring(1) : "");

                        if (item != "...")
                            Countrys1 += item + ", ";

                        m1 = m1.NextMatch();
                    }
                    enCountry.Text = Countrys1.Trim().TrimEnd(',');


                    string generi = "Жанр</div>(.+?)</div>";
                    string rgxgeneri = "<a.+?>(.+?)</a>";
                    string generi1 = "";

                    Match m2 = Regex.Match(Regex.Match(html, generi, RegexOptions.Singleline).Groups[1].ToString(), rgxgeneri);
                    while (m2.Groups[1].Success)
                    {
                        string item = WebUtility.HtmlDecode(m2.Groups[1].ToString().Trim());
                        item = item.Substring(0, 1).ToUpper() + (item.Length > 1 ? item.Substring(1) : "");

                        if (item != "...")
                            generi1 += item + ", ";

                        m2 = m2.NextMatch();
                    }
                    enGenry.Text = generi1.Trim().TrimEnd(',');


                    string Directed = "Режиссер</div>(.+?)</div>";
                    string rgxDirected = "<a.+?>(.+?)</a>";
                    string Directed1 = "";

                    Match m3 = Regex.Match(Regex.Match(html, Directed, RegexOptions.Singleline).Groups[1].ToString(), rgxDirected);
                    while (m3.Groups[1].Success)
                    {
                        string item = WebUtility.HtmlDecode(m3.Groups[1].ToString().Trim());
                        item = item.Substring(0, 1).ToUpper() + (item.Length > 1 ? item.Substring(1) : "");

                        if (item != "...")
                            Directed1 += item + ", ";

                        m3 = m3.NextMatch();
                    }
                    enDirected.Text = Directed1.Trim().TrimEnd(',');


                    // As with imdb.com, the full cast is left to a background method when
                    // loadAllActors is set.
                    if (SettingApp.loadAllActors)
                    {
                        enActors.Text = "Получение списка актеров, ждите...";

                        Task.Factory.StartNew(staffKinopoisk);
                    }
                    else
                    {
                        // Without loadAllActors, only the names in the "В главных ролях" block are
                        // used.
                        string Actors = "В главных ролях</a></h3>(.+?)</ul>";
                        string rgxActors = "<a.+?>(.+?)</a>";
                        string Actors1 = "";

                        Match m4 = Regex.Match(Regex.Match(html, Actors, RegexOptions.Singleline).Groups[1].ToString(), rgxActors);
                        while (m4.Groups[1].Success)
                        {
                            string item = WebUtility.HtmlDecode(m4.Groups[1].ToString().Trim());
                            item = item.Substring(0, 1).ToUpper() + (item.Length > 1 ? item.Substring(1) : "");

                            if (item != "...")
                                Actors1 += item + ", ";

                            m4 = m4.NextMatch();
                        }
                        enActors.Text = Actors1.Trim().TrimEnd(',');
                    }

                    LoadProgress(false);

                    // The cover address is built from filmID; LoadCover also gets the html.
                    LoadCover("https://www.kinopoisk.ru/images/film_big/" + filmID + ".jpg", html);

                    #endregion
                    }
                    break;
                case "kinonews.ru":
                    {
                    #region
                    // Unlike the first two cases, kinonews.ru does not store the source address in
                    // any entry.
                    enName.Text = WebUtility.HtmlDecode(Regex.Replace(Regex.Match(html, "<h1 class=\"film\">(.+?)</h1>").Groups[1].ToString().Trim(), "<.+?>", "")).Replace("\u00A0", " ");

                    enAltName.Text = WebUtility.HtmlDecode(Regex.Match(html, "<div itemprop=\"alternativeHeadline\" class=\"entitle\">(.+?)</div>").Groups[1].ToString().Trim()).Replace("\u00A0", " ");


                    // The year is the link text in the cell after the "Год выпуска:" label.
                    string year = Regex.Match(html, "<td>Год выпуска:</td>\\s+<td><a.+?>(.+?)</a></td>").Groups[1].ToString().Trim();
                    if (!string.IsNullOrEmpty(year))
                        pickerYear.SelectedItem = _year.FirstOrDefault(t => t == year);

                    string premWorld = Regex.Match(html, "<td>Премьера в мире:</td><td>(.+?)</td>").Groups[1].ToString().Trim();
                    enPremWorld.Text = premWorld;

                    string premRu = Regex.Match(html, "<td>Премьера в России:</td><td>(.+?)</td>").Groups[1].ToString().Trim();
                    enPremRu.Text = premRu;

                    string budget = Regex.Match(html, "<td>Бюджет фильма:</td><td>(.+?)</td>", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    budget = Regex.Replace(budget, "<.+?>", "");
                    budget = Regex.Replace(budget, ".+?\\=", "");
                    if (budget.Length > 0)
                        enBudget.Text = WebUtility.HtmlDecode(budget.Replace("&nbsp;", " ").Trim());

                    string sborWorld = Regex.Match(html, "<td>Кассовые сборы:</td><td>(.+?)</td>", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    sborWorld = Regex.Replace(sborWorld, "<.+?>", "");
                    sborWorld = Regex.Replace(sborWorld, ".+?\\=", "");
                    if (sborWorld.Length > 0)
                        enSborWorld.Text = WebUtility.HtmlDecode(sborWorld.Replace("&nbsp;", " ").Trim());

                    // The "all trailers" link is tried first. If it is missing, the first link
                    // under the trailer heading is used instead.
                    string urlTrailer = Regex.Match(html, "<div class=\"pers-all\"><a href=\"(.+?)\">Все трейлеры").Groups[1].ToString().Trim();
                    if (urlTrailer.Length == 0)
                        urlTrailer = Regex.Match(html, "<h2 class=\"new\">Трейлер.+?ильм.+?</h2>\\s+<div.+?>\\s+<div.+?>\\s+<div><a href='(.+?)'").Groups[1].ToString().Trim();

                    // Both trailer links are relative, so the site root is put in front of them.
                    enUrlTrailer.Text = "https://www.kinonews.ru" + urlTrailer;

                    // The capture ends at "мин", so only the number part is kept.
                    string duration = Regex.Match(html, "<td>Продолжительность:</td><td>(.+?)мин").Groups[1].ToString().Trim();
                    enDuration.Text = duration;

                    // Tags other than breaks are not stripped here; the text goes straight to
                    // HtmlDecode.
                    string desc = Regex.Match(html, "<div itemprop=\"description\" class=\"textart15\">(.+?)</div>", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    desc = Regex.Replace(desc, "<br />\\s+<br />|<br>\\s+<br>|<br>|<br />", "\n");
                    desc = Regex.Replace(desc, "\\n{2,}", "\n");
                    desc = Regex.Replace(desc, "&#133;", "...");
                    enDesc.Text = WebUtility.HtmlDecode(desc);

                    // On this site the lists are plain comma-separated text. The capture stops at
                    // "</td>", at a trailing ", ...", or at "[", and the result is then split on
                    // commas. A missing list or a trailing comma gives empty items, which are
                    // skipped.
                    string[] Countrys = Regex.Match(html, "<td>Страна:</td><td>(.+?)(</td>|,\\s\\.\\.\\.|\\[)").Groups[1].ToString().Split(',');
                    string Countrys1 = "";
                    foreach (string item in Countrys)
                    {
                        string Countrys2 = item.Trim();
                        if (Countrys2.Length == 0) continue;
                        Countrys2 = Countrys2.Substring(0, 1).ToUpper() + (Countrys2.Length > 1 ? Countrys2.Substring(1) : "");

                        if (Countrys2 != "...")
                            Countrys1 += Countrys2 + ", ";
                    }
                    enCountry.Text = Countrys1.Trim().TrimEnd(',');


                    // Tags are stripped from the captured cell before splitting, as the items may
                    // be links. Countries skip this step.
                    string[] generi = Regex.Replace(Regex.Match(html, "<td class=\"film-rubrpers\".+?>Жанр:</td><td class=\"textgray\">(.+?)(</td>|,\\s\\.\\.\\.|\\[)").Groups[1].ToString(), "<.+?>", "").Split(',');
                    string generi1 = "";
                    foreach (string item in generi)
                    {
                        string generi2 = item.Trim();
                        if (generi2.Length == 0) continue;
                        generi2 = generi2.Substring(0, 1).ToUpper() + (generi2.Length > 1 ? generi2.Substring(1) : "");

                        if (generi2 != "...")
                            generi1 += generi2 + ", ";
                    }
                    enGenry.Text = generi1.Trim().TrimEnd(',');


                    string[] Directed = Regex.Replace(Regex.Match(html, "<td>Режиссеры:</td><td>(.+?)(</td>|,\\s\\.\\.\\.|\\[)").Groups[1].ToString(), "<.+?>", "").Split(',');
                    string Directed1 = "";
                    foreach (string item in Directed)
                    {
                        string Directed2 = item.Trim();
                        if (Directed2.Length == 0) continue;
                        Directed2 = Directed2.Substring(0, 1).ToUpper() + (Directed2.Length > 1 ? Directed2.Substring(1) : "");

                        if (Directed2 != "...")
                            Directed1 += Directed2 + ", ";
                    }
                    enDirected.Text = Directed1.Trim().TrimEnd(',');

                    if (SettingApp.loadAllActors)
                    {
                        enActors.Text = "Получение списка актеров, ждите...";

                        Task.Factory.StartNew(staffKinoNews);
                    }
					else
					{
						string Actors1 = "";
						// Actor items are not checked for "...", since the pattern already stops
						// at ", ...".
						string[] Actors = Regex.Replace(Regex.Match(html, "<td>Актеры:</td>\\s+<td>(.+?)(</td>|,\\s\\.\\.\\.|\\[)").Groups[1].ToString(), "<.+?>", "").Split(',');
						foreach (string item in Actors)
						{
							string Actors2 = item.Trim();
							if (Actors2.Length == 0) continue;
							Actors2 = Actors2.Substring(0, 1).ToUpper() + (Actors2.Length > 1 ? Actors2.Substring(1) : "");
							Actors1 += Actors2 + ", ";
						}
						enActors.Text = Actors1.Trim().TrimEnd(',');
					}

                    LoadProgress(false);

                    // Removing "thumbs/" from the image address points it at the full-size file.
                    string image = Regex.Match(html, "<div class=\"game_left\">\\s+<img src=\"(.+?)\"").Groups[1].ToString().Trim().Replace("thumbs/", "");

                    LoadCover(image, html);

                    #endregion
                    }
                    break;
                case "kinorium.com":
                    {
                    #region
                    // The class is matched only by its start, so any suffix after "itempro" is
                    // allowed; tags inside the h1 are then stripped.
                    string nameKinorium = Regex.Replace(Regex.Match(html, "<h1 class='film-page__title-text film-page__itempro.+?' itemprop=\"name\">(.+?)</h1>", RegexOptions.Singleline).Groups[1].ToString().Trim(), "<.+?>", "");
                    enName.Text = WebUtility.HtmlDecode(nameKinorium).Replace("\u00A0", " ");

                    string subNameKinorium = Regex.Match(html, "<span itemprop=\"alternativeHeadline.+?>(.+?)/span>").Groups[1].ToString().Trim();
                    // The capture ends just before "/span>", so it includes the '<' of the closing
                    // tag; TrimEnd removes it, e.g. "Title<" gives "Title".
                    enAltName.Text = WebUtility.HtmlDecode(subNameKinorium).Replace("\u00A0", " ").TrimEnd('<');


                    // The year comes from the dateCreated meta tag and is matched against _year as
                    // an exact string.
                    string year = Regex.Match(html, "<meta itemprop=\"dateCreated\" content=\"(.+?)\"").Groups[1].ToString().Trim();
					if (!string.IsNullOrEmpty(year))
						pickerYear.SelectedItem = _year.FirstOrDefault(t => t == year);

					// Links and spans are removed together with their content, and only then are
					// the remaining tags stripped, so only plain cell text is left.
					string premWorldKinorium = Regex.Match(html, "премьера: Мир.+?td>(.+?)</td>").Groups[1].ToString().Trim().Replace("&nbsp;", " ");
                    premWorldKinorium = Regex.Replace(premWorldKinorium, "<a.+?>.+?</a>", "");
                    premWorldKinorium = Regex.Replace(premWorldKinorium, "<span.+?>.+?</span>", "");
                    premWorldKinorium = Regex.Replace(premWorldKinorium, "<.+?>", "");
                    enPremWorld.Text = premWorldKinorium;

                    // The Russian premiere is the text of the first premier link after the
                    // "премьера: РФ" label.
                    string premRuKinorium = Regex.Match(html, "премьера: РФ.+?<a href='/movies/premier/.+?>(.+?)</a>").Groups[1].ToString().Trim().Replace("&nbsp;", " ");
                    premRuKinorium = Regex.Replace(premRuKinorium, "<.+?>", "");
                    enPremRu.Text = premRuKinorium;

                    string budgetKinorium = Regex.Match(html, "<span class='box-budget-toolti.+?'>(.+?)</span>", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    if (budgetKinorium.Length > 0)
                        enBudget.Text = WebUtility.HtmlDecode(budgetKinorium.Replace("&nbsp;", " ").Trim());

                    string sborWorldKinorium = Regex.Match(html, "премьера: Мир.+?<span class='box-world-gross-tooltip'> <span class='film-page__gross-switcher-contro.+?'>(.+?)</span>", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    if (sborWorldKinorium.Length > 0)
                        enSborWorld.Text = WebUtility.HtmlDecode(sborWorldKinorium.Replace("&nbsp;", " ").Trim());

                    string sborUsaKinorium = Regex.Match(html, "премьера: США.+?<span class='gross-tooltip-usa'> <span class='film-page__gross-switcher-contro.+?'>(.+?)</span>", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    if (sborUsaKinorium.Length > 0)
                        enSborUsa.Text = WebUtility.HtmlDecode(sborUsaKinorium.Replace("&nbsp;", " ").Trim());

                    // The capture ends at the next "<span", and the ruble sign is added in front
                    // of the result.
                    string sborRuKinorium = Regex.Match(html, "премьера: РФ.+?<span class='box-gross__info box-gross-tooltip'> <span class='film-page__gross-switcher-contro.+?'>(.+?)<span", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    if (sborRuKinorium.Length > 0)
                        enSborRu.Text = "₽" + WebUtility.HtmlDecode(sborRuKinorium.Replace("&nbsp;", " ").Trim());

                    // The trailer address is the film address with "video/" added, so it relies on
                    // UrlFilm ending with a slash.
                    enUrlTrailer.Text = Data.UrlFilm + "video/";

                    string durationKinorium = Regex.Match(html, "длительность</b></td> <td class='dat.+?'>(.+?)</td>").Groups[1].ToString().Trim();
                    // A value with hours is turned into minutes. For "2 ч 15 мин" the groups are
                    // "2 " and " 15 ", which gives 2 * 60 + 15 = 135.
                    if (durationKinorium.Contains("ч"))
                    {
                        try
                        {
                            Match m2 = Regex.Match(durationKinorium, "(.+?)ч(.+?)мин");
                            // Convert.ToInt32 accepts leading and trailing spaces, so the groups
                            // need no Trim.
                            int hour = Convert.ToInt32(m2.Groups[1].ToString());
                            int min = Convert.ToInt32(m2.Groups[2].ToString());
                            int duration2 = (hour * 60) + min;
                            durationKinorium = duration2.ToString();
                        }
                        catch
                        {
                            // Any text that fails to parse clears the duration instead of ending
                            // the method.
                            durationKinorium = "";
                        }
                    }
                    else
                    {
                        // Without hours, only the number before "мин" is kept. If "мин" is missing
                        // too, the result is empty.
                        durationKinorium = Regex.Match(durationKinorium, "(.+?)мин").Groups[1].ToString().Trim();
                    }
                    enDuration.Text = durationKinorium;

                    // Both ratings are written only when found, so a page without one keeps the
                    // old value.
                    string ratingIKinorium = Regex.Match(html, "IMDb\\s*<span class='value.+?>(.+?)</span>").Groups[1].ToString().Trim();
                    string ratingKKinorium = Regex.Match(html, "Кинопоиск<span class='value.+?>(.+?)</span>").Groups[1].ToString().Trim();
                    if (ratingIKinorium.Length > 0)
                        enRatingI.Text = ratingIKinorium;

                    if (ratingKKinorium.Length > 0)
						enRatingK.Text = ratingKKinorium;

                    // The description is taken from the og:description meta tag, not from the page
                    // body.
                    string descKinorium = Regex.Match(html, "<meta property=\"og:description\" content=\"(.+?)\"", RegexOptions.Singleline).Groups[1].ToString().Trim();
                    descKinorium = Regex.Replace(descKinorium, "<br />\\s+<br />|<br>\\s+<br>|<br>|<br />", "\n");
                    descKinorium = Regex.Replace(descKinorium, "<.+?>", "");
                    descKinorium = Regex.Replace(descKinorium, "\\n{2,}", "\n");
                    descKinorium = Regex.Replace(descKinorium, "&#133;", "...");
                    descKinorium = Regex.Replace(descKinorium, "&#151;", "-");
                    enDesc.Text = WebUtility.HtmlDecode(descKinorium);


                    // The country block ends at the first "</div>" or "</tr>", whichever comes
                    // first.
                    string CountrysKinorium = "<td class='legend'><b>страна</b></td>(.+?)(</div>|</tr>)";
                    string rgxCountrysKinorium = "<a.+?>(.+?)</a>";
                    string Countrys1Kinorium = "";

                    Match m1Kinorium = Regex.Match(Regex.Match(html, CountrysKinorium, RegexOptions.Singleline).Groups[1].ToString(), rgxCountrysKinorium);
                    while (m1Kinorium.Groups[1].Success)
                    {
                        string item = WebUtility.HtmlDecode(m1Kinorium.Groups[1].ToString().Trim());
                        item = item.Substring(0, 1).ToUpper() + (item.Length > 1 ? item.Substring(1) : "");

                        if (item != "...")
                            Countrys1Kinorium += item + ", ";

                        m1Kinorium = m1Kinorium.NextMatch();
                    }
                    enCountry.Text = Countrys1Kinorium.Trim().TrimEnd(',');


                    string generiKinorium = "<ul class='film-page__genres genres'>(.+?)</ul>";
                    // Genres come from the content attribute of each genre li, not from its
                    // visible text.
                    string rgxgeneriKinorium = "<li itemprop=\"genre\" content=\"(.+?)\">";
                    string generi1Kinorium = "";

                    Match m2Kinorium = Regex.Match(Regex.Match(html, generiKinorium, RegexOptions.Singleline).Groups[1].ToString(), rgxgeneriKinorium);
                    while (m2Kinorium.Groups[1].Success)
                    {
                        string item = WebUtility.HtmlDecode(m2Kinorium.Groups[1].ToString().Trim());
                        item = item.Substring(0, 1).ToUpper() + (item.Length > 1 ? item.Substring(1) : "");

                        if (item != "...")
                            generi1Kinorium += item + ", ";

                        m2Kinorium = m2Kinorium.NextMatch();
                    }
                    enGenry.Text = generi1Kinorium.Trim().TrimEnd(',');


                    // Directors are taken from the role block headed "режиссёр" up to the start of
                    // the next role block, so a page without a following block yields none.
                    string DirectedKinorium = "<div class=\"role actor_list\"> <h2.+?режиссёр.+?/h2>(.+?)<div class=\"role actor_list\">";
                    string rgxDirectedKinorium = "class='title' itemprop=\"name\" content=\"(.+?)\"";
                    string Directed1Kinorium = "";

                    Match m3Kinorium = Regex.Match(Regex.Match(html, DirectedKinorium, RegexOptions.Singleline).Groups[1].ToString(), rgxDirectedKinorium);
                    while (m3Kinorium.Groups[1].Success)
                    {
                        string item = WebUtility.HtmlDecode(m3Kinorium.Groups[1].ToString().Trim());
                        item = item.Substring(0, 1).ToUpper() + (item.Length > 1 ? item.Substring(1) : "");

                        if (item != "...")
                            Directed1Kinorium += item + ", ";

                        m3Kinorium = m3Kinorium.NextMatch();
                    }
                    enDirected.Text = Directed1Kinorium.Trim().TrimEnd(',');


                    if (SettingApp.loadAllActors)
                    {
                        enActors.Text = "Получение списка актеров, ждите...";

                        Task.Factory.StartNew(staffKinorium);
                    }
					else
					{
						// The main cast runs from the "в главных ролях" heading up to the "all"
						// slider button. Each name is read from the content attribute of its name
						// span.
						string ActorsKinorium = "class='film-page__cast-.+?в главных ролях.+?/.+?>(.+?)<div class='item slider_button-all'>";
						string rgxActorsKinorium = "class=\"link-info-persona-type-persona film-page__main-cast-inf.+?\" itemprop=\"url\"> <span class='title'> <span class='cast__name-wrap cast__name-wrap_cut' itemprop=\"name\" content=\"(.+?)\">";
						string Actors1Kinorium = "";

						Match m4Kinorium = Regex.Match(Regex.Match(html, ActorsKinorium, RegexOptions.Singleline).Groups[1].ToString(), rgxActorsKinorium);
						while (m4Kinorium.Groups[1].Success)
						{
							string item = WebUtility.HtmlDecode(m4Kinorium.Groups[1].ToString().Trim());
							item = item.Substring(0, 1).ToUpper() + (item.Length > 1 ? item.Substring(1) : "");

							if (item != "...")
								Actors1Kinorium += item + ", ";

							m4Kinorium = m4Kinorium.NextMatch();
						}
						enActors.Text = Actors1Kinorium.Trim().TrimEnd(',');
					}

                    LoadProgress(false);


                    // This case starts its own cover download, so the cover indicator is turned on
                    // and LoadProgress(true) is called again after the text fields are done.
                    aiCoverLoad.IsRunning = true;
                    LoadProgress(true);
                    // Both addresses come from the first img with a data-photo attribute:
                    // data-photo is the one downloaded, and src is kept in urlCoverSmall.
                    string img = Regex.Match(html, "src='(.+?)' data-photo='(.+?)'").Groups[2].ToString().Trim();
                    urlCoverSmall = Regex.Match(html, "src='(.+?)' data-photo='(.+?)'").Groups[1].ToString().Trim();
                    // A page without the cover gets the placeholder, as LoadCover gives an empty address.
                    if (img.Length == 0)
                    {
                        LoadCover(img, html);
                        // Leaves the switch at once, so no WebClient is created for a missing
                        // cover.
                        break;
                    }
                    // The client is kept in a field, and Client_DownloadDataCompleted handles the
                    // downloaded bytes.
                    client = new WebClient();
                    client.DownloadDataAsync(new Uri(img));
                    client.DownloadDataCompleted += Client_DownloadDataCompleted;

                    #endregion
                    }
                    break;
			}
        }
    }
}
