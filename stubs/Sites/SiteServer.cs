// Stand-in for the four film sites' servers: answers each request for www.kinopoisk.ru, www.imdb.com
// (and m.imdb.com), www.kinonews.ru and ru.kinorium.com with a page rendered from the catalogue, in the
// shape and the encoding the app's parsers read (kinonews.ru in windows-1251, the rest in utf-8).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace BoxMovies.Sites
{
    public sealed class SiteServer
    {
        public const string CaptchaCookie = "spravka";
        readonly Catalogue cat;
        static readonly Encoding Utf8 = new UTF8Encoding(false);
        static Encoding Cp1251 => Encoding.GetEncoding(1251);

        public SiteServer(Catalogue catalogue) { cat = catalogue; }

        static string Site(string host)
        {
            switch (host)
            {
                case "www.kinopoisk.ru": case "kinopoisk.ru": return "kinopoisk";
                case "www.imdb.com": case "imdb.com": case "m.imdb.com": return "imdb";
                case "www.kinonews.ru": case "kinonews.ru": return "kinonews";
                case "ru.kinorium.com": case "www.kinorium.com": case "kinorium.com": return "kinorium";
                default: return null;
            }
        }

        public bool Serves(string host) => Site(host.ToLowerInvariant()) != null;

        public Response Answer(Request req)
        {
            var site = Site(req.Host);
            if (site == null) return Response.Text(502, "Bad Gateway", "stubs/Sites serves only the film sites\n");
            if (Images.IsImage(req.Path))
            {
                var r = new Response { Body = Images.Jpeg(req.Path) };
                r.Headers.Add(new KeyValuePair<string, string>("Content-Type", "image/jpeg"));
                return r;
            }
            switch (site)
            {
                case "kinopoisk": return Kinopoisk(req);
                case "imdb": return Imdb(req);
                case "kinonews": return Kinonews(req);
                default: return Kinorium(req);
            }
        }

        static Response NotFound(Encoding enc) => Status(Response.Html("<html><body><h1>404</h1></body></html>", enc), 404, "Not Found");
        static Response Status(Response r, int status, string reason) { r.Status = status; r.Reason = reason; return r; }

        static string Param(string query, string name, Encoding enc)
        {
            foreach (var part in query.Split('&'))
            {
                var kv = part.Split(new[] { '=' }, 2);
                if (kv[0] == name) return HttpUtility.UrlDecode(kv.Length > 1 ? kv[1] : "", enc);
            }
            return "";
        }

        static string Paras(List<string> ps, string sep) => string.Join(sep, ps);

        // ------------------------------------------------------------------ kinopoisk.ru (utf-8)

        Response Kinopoisk(Request req)
        {
            var path = req.Path;
            var origin = req.Scheme + "://" + req.Host;
            if (path == "/showcaptcha")
            {
                var ret = Param(req.Query, "retpath", Utf8);
                return Response.Html("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Ой!</title></head><body>\n" +
                    "<div class=\"CheckboxCaptcha\"><p>Подтвердите, что запросы отправляли вы, а не робот</p>\n" +
                    "<a href=\"" + origin + "/checkcaptcha?retpath=" + Uri.EscapeDataString(ret) + "\">Я не робот</a>\n" +
                    "</div></body></html>\n", Utf8);
            }
            // Any request to /checkcaptcha passes the check here and sets the cookie with a fresh
            // random value that no later request compares, whereas Kinopoisk itself sets that
            // cookie only after its captcha has been solved.
            if (path == "/checkcaptcha")
            {
                var ret = Param(req.Query, "retpath", Utf8);
                if (!ret.StartsWith(origin + "/")) ret = origin + "/";
                var r = Response.Redirect(ret);
                r.Headers.Add(new KeyValuePair<string, string>("Set-Cookie", CaptchaCookie + "=" + Guid.NewGuid().ToString("N") + "; path=/"));
                return r;
            }
            // Every other page asks for the captcha until the cookie that passing it sets comes back.
            if (string.IsNullOrEmpty(req.Cookie(CaptchaCookie)))
                return Response.Redirect(origin + "/showcaptcha?cc=1&retpath=" + Uri.EscapeDataString(origin + req.Target));

            Match m;
            if (path.StartsWith("/s/type/film/list/1/find/"))
                return Response.Html(KpSearch(cat.Search(Uri.UnescapeDataString(path.Substring("/s/type/film/list/1/find/".Length).TrimEnd('/')))), Utf8);
            if (path == "/index.php")
                return Response.Redirect(origin + "/s/type/film/list/1/find/" + Uri.EscapeDataString(Param(req.Query, "kp_query", Utf8)));
            if (path == "/")
                return Response.Html("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Кинопоиск</title></head><body>" +
                    string.Concat(cat.Films.Select(f => "\n<a href=\"/film/" + f.Kinopoisk + "/\">" + f.Name + "</a>")) + "\n</body></html>\n", Utf8);
            if ((m = Regex.Match(path, @"^/(film|series)/(\d+)/?(cast|stills|gallery|video)?/?$")).Success)
            {
                var f = cat.Films.FirstOrDefault(x => x.Kinopoisk.ToString() == m.Groups[2].Value);
                if (f == null) return NotFound(Utf8);
                switch (m.Groups[3].Value)
                {
                    case "cast": return Response.Html(KpCast(f), Utf8);
                    case "stills": return Response.Html(KpStills(f), Utf8);
                    case "gallery": return Response.Html(Gallery(f.Name, "https://www.kinopoisk.ru/images/stills/" + f.Kinopoisk + "/", "_960x540/orig", f.Frames), Utf8);
                    case "video": return Response.Html(Trailer(f.Name), Utf8);
                    default: return Response.Html(KpFilm(f), Utf8);
                }
            }
            return NotFound(Utf8);
        }

        static string KpSearch(List<Film> films)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html lang=\"ru\"><head><meta charset=\"utf-8\"><title>Результаты поиска</title></head><body>\n");
            sb.Append("<div class=\"search_results search_results_simple\">\n");
            sb.Append("<p class=\"header\">Скорее всего, вы ищете: найдено " + films.Count + "</p>\n");
            foreach (var f in films)
            {
                sb.Append("<div class=\"element\">\n");
                sb.Append("<p class=\"pic\"><a href=\"/film/" + f.Kinopoisk + "/\" data-id=\"" + f.Kinopoisk + "\"><img class='flap_img' src=\"https://www.kinopoisk.ru/images/spacer.gif\"  title=\"/images/sm_film/" + f.Kinopoisk + ".jpg\" alt=\"" + f.Name + "\" /></a></p>\n");
                sb.Append("<div class=\"info\">\n");
                sb.Append("<p class=\"name\"><a href=\"/film/" + f.Kinopoisk + "/\" data-url=\"/film/" + f.Kinopoisk + "/\" data-type=\"film\">" + f.Name + "</a> <span class=\"year\">" + f.Year + "</span></p>\n");
                sb.Append("<span class=\"gray\">" + f.NameEn + ", " + f.DurationMin + " мин</span>\n");
                sb.Append("<span class=\"gray\">" + string.Join(", ", f.Countries) + ", реж. " + f.Directors[0] + "</span>\n");
                sb.Append("</div>\n<div class=\"clear\"></div>\n</div>\n");
            }
            sb.Append("</div>\n</body></html>\n");
            return sb.ToString();
        }

        static string KpLinks(IEnumerable<string> items, string href) =>
            string.Join(", ", items.Select((x, i) => "<a href=\"" + href + (i + 1) + "/\" class=\"styles_link\">" + x + "</a>"));

        static string KpRow(string title, string value) =>
            "<div class=\"styles_row\"><div class=\"styles_title\">" + title + "</div><div class=\"styles_value\">" + value + "</div></div>\n";

        static string KpFilm(Film f)
        {
            int id = f.Kinopoisk;
            string box = "<a href=\"/film/" + id + "/box/\" class=\"styles_link\">";
            string dates = "<a href=\"/film/" + id + "/dates/\" class=\"styles_link\">";
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html lang=\"ru\"><head><meta charset=\"utf-8\"><title>" + f.Name + " (" + f.Year + ") — Кинопоиск</title>\n");
            sb.Append("<link rel=\"canonical\" href=\"https://www.kinopoisk.ru/film/" + id + "/\">\n</head><body>\n");
            sb.Append("<div class=\"styles_header\">\n");
            sb.Append("<h1 class=\"styles_title\" itemProp=\"name\"><span data-tid=\"75209b22\">" + f.Name + "</span></h1>\n");
            sb.Append("<div class=\"styles_originalTitleBlock\"><span class=\"styles_originalTitle\">" + f.NameEn + "</span> <span class=\"styles_ageRating\">16+</span></div>\n");
            sb.Append("</div>\n");
            sb.Append("<div class=\"styles_wrapper\"><div class=\"styles_table\">\n");
            sb.Append(KpRow("Год производства", "<a href=\"/lists/movies/year--" + f.Year + "/\" class=\"styles_link\">" + f.Year + "</a>"));
            sb.Append(KpRow("Страна", KpLinks(f.Countries, "/lists/movies/country--")));
            sb.Append(KpRow("Жанр", KpLinks(f.Genres, "/lists/movies/genre--")));
            sb.Append(KpRow("Режиссер", KpLinks(f.Directors, "/name/" + id + "0")));
            sb.Append(KpRow("Бюджет", box + "$" + Fmt.Spaced(f.Budget) + "</a>"));
            sb.Append(KpRow("Сборы в США", box + "$" + Fmt.Spaced(f.GrossUsa) + "</a>"));
            sb.Append(KpRow("Сборы в мире", box + "+ $" + Fmt.Spaced(f.GrossWorld - f.GrossUsa) + " = $" + Fmt.Spaced(f.GrossWorld) + "</a>"));
            sb.Append(KpRow("Сборы в России", box + "$" + Fmt.Spaced(f.GrossRu) + "</a>"));
            sb.Append(KpRow("Премьера в мире", dates + Fmt.DateRu(f.PremiereWorld) + "</a>"));
            sb.Append(KpRow("Премьера в России", dates + Fmt.DateRu(f.PremiereRu) + "</a>"));
            sb.Append("<div class=\"styles_row\"><div class=\"styles_title\">Время</div><div class=\"styles_value\"><div class=\"styles_valueDark\">" + f.DurationMin + " мин. / " + (f.DurationMin / 60).ToString("00") + ":" + (f.DurationMin % 60).ToString("00") + "</div></div></div></div></div>\n");
            sb.Append("<div class=\"styles_actors\"><h3 class=\"film-crew-block\"><a href=\"/film/" + id + "/cast/\" class=\"styles_link\">В главных ролях</a></h3><ul class=\"styles_list\">\n");
            foreach (var a in f.Actors.Take(5).Select((x, i) => (x, i)))
                sb.Append("<li class=\"styles_listItem\"><a href=\"/name/" + id + "1" + (a.i + 1) + "/\" class=\"styles_link\">" + a.x + "</a></li>\n");
            sb.Append("</ul><a href=\"/film/" + id + "/cast/\" class=\"styles_more\">" + f.Actors.Count + " актёров</a></div>\n");
            string kp = f.RatingKp, im = f.RatingImdb;
            // The vote counts are the film's Kinopoisk id times 13 for IMDb and times 41 for
            // Kinopoisk, not the real numbers of votes that Kinopoisk shows.
            sb.Append("<script id=\"__NEXT_DATA__\" type=\"application/json\">{\"props\":{\"apolloState\":{\"Film:" + id + "\":{\"__typename\":\"Film\",\"id\":" + id +
                ",\"title\":{\"__typename\":\"Title\",\"russian\":\"" + f.Name + "\",\"original\":\"" + f.NameEn + "\"},\"productionYear\":" + f.Year +
                ",\"synopsis\":\"" + Paras(f.Description, "\\n\\n") + "\"" +
                ",\"rating\":{\"__typename\":\"Rating\",\"imdb\":{\"__typename\":\"RatingValue\",\"value\":" + im + ",\"count\":" + (id * 13) + ",\"isActive\":true},\"kinopoisk\":{\"__typename\":\"RatingValue\",\"value\":" + kp + ",\"count\":" + (id * 41) + ",\"isActive\":true}}}}}}</script>\n");
            sb.Append("</body></html>\n");
            return sb.ToString();
        }

        static string KpCast(Film f)
        {
            int id = f.Kinopoisk;
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html lang=\"ru\"><head><meta charset=\"utf-8\"><title>" + f.Name + " — актёры и съёмочная группа</title></head><body>\n<div class=\"block_left\">\n");
            void Person(string ru, string en, string pid)
            {
                sb.Append("<div class=\"dub\"><div class=\"actorInfo\"><div class=\"photo\"><a href=\"/name/" + pid + "/\"><img class=\"flap_img\" src=\"https://www.kinopoisk.ru/images/spacer.gif\" title=\"/images/sm_actor/" + pid + ".jpg\" alt=\"" + ru + "\" /></a></div>\n");
                sb.Append("<div class=\"info\">\n<div class=\"name\"><a href=\"/name/" + pid + "/\">" + ru + "</a> <span class=\"gray\">" + en + "</span></div>\n</div></div></div>\n");
            }
            sb.Append("<a name=\"director\"></a>\n<div class=\"dubbing\">Режиссеры</div>\n");
            for (int i = 0; i < f.Directors.Count; i++) Person(f.Directors[i], f.DirectorsEn[i], id + "0" + (i + 1));
            sb.Append("<a name=\"actor\"></a>\n<div class=\"dubbing\">Актеры</div>\n");
            for (int i = 0; i < f.Actors.Count; i++) Person(f.Actors[i], f.ActorsEn[i], id + "1" + (i + 1));
            sb.Append("<a name=\"producer\"></a>\n<div class=\"dubbing\">Продюсеры</div>\n");
            sb.Append("</div>\n</body></html>\n");
            return sb.ToString();
        }

        static string KpStills(Film f)
        {
            var items = Enumerable.Range(1, f.Frames).Select(i =>
                "\"Image:" + f.Kinopoisk + "-" + i + "\":{\"__typename\":\"Image\",\"avatarsUrl\":\"//www.kinopoisk.ru/images/stills/" + f.Kinopoisk + "/" + i + "_960x540\",\"fallbackUrl\":null}");
            return "<!DOCTYPE html>\n<html lang=\"ru\"><head><meta charset=\"utf-8\"><title>" + f.Name + " — кадры</title></head><body>\n" +
                "<script id=\"__NEXT_DATA__\" type=\"application/json\">{\"props\":{\"apolloState\":{" + string.Join(",", items) + "}}}</script>\n</body></html>\n";
        }

        // A gallery in kinorium's shape: data-photo links after the gallery wrapper.
        static string Gallery(string name, string prefix, string suffix, int count)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + name + " — галерея</title></head><body>\n");
            sb.Append("<div class=\"gallery_wrapper\">\n");
            for (int i = 1; i <= count; i++)
                sb.Append("<div class='gallery-item'><a href='#" + i + "' class='gallery-link' data-photo='" + prefix + i + suffix + "'><img src='" + prefix + i + suffix.Replace("960x540", "192x108").Replace("600x900", "100x150") + "' alt=''></a></div>\n");
            sb.Append("</div>\n</body></html>\n");
            return sb.ToString();
        }

        static string Trailer(string name) =>
            "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + name + " — трейлер</title></head><body>\n<h1>" + name + "</h1>\n<p>Трейлер</p>\n</body></html>\n";

        // ------------------------------------------------------------------ imdb.com (utf-8)

        Response Imdb(Request req)
        {
            var path = req.Path;
            Match m;
            if (path == "/find" || path == "/find/")
                return Response.Html(ImdbSearch(cat.Search(Param(req.Query, "q", Utf8))), Utf8);
            if ((m = Regex.Match(path, @"^/title/(tt\d+)/?(fullcredits|mediaviewer)?/?$")).Success)
            {
                var f = cat.Films.FirstOrDefault(x => x.Imdb == m.Groups[1].Value);
                if (f == null) return NotFound(Utf8);
                switch (m.Groups[2].Value)
                {
                    case "fullcredits": return Response.Html(ImdbCredits(f), Utf8);
                    case "mediaviewer": return Response.Html(ImdbMedia(f), Utf8);
                    default: return Response.Html(ImdbFilm(f), Utf8);
                }
            }
            if (path.StartsWith("/video/"))
                return Response.Html(Trailer(path), Utf8);
            if (path == "/")
                return Response.Html("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>IMDb</title></head><body>" +
                    string.Concat(cat.Films.Select(f => "\n<a href=\"/title/" + f.Imdb + "/\">" + f.NameEn + "</a>")) + "\n</body></html>\n", Utf8);
            return NotFound(Utf8);
        }

        static string ImdbSearch(List<Film> films)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Find - IMDb</title></head><body>\n");
            sb.Append("<div class=\"findSection\">\n<h3 class=\"findSectionHeader\">Titles</h3>\n<table class=\"findList\">\n");
            int n = 0;
            foreach (var f in films)
            {
                n++;
                sb.Append("<tr class=\"findResult " + (n % 2 == 1 ? "odd" : "even") + "\"> <td class=\"primary_photo\"> <a href=\"/title/" + f.Imdb + "/\" ><img src=\"https://www.imdb.com/images/M/" + f.Imdb + "._V1_UX32_CR0,0,32,44_AL_.jpg\" /></a> </td> <td class=\"result_text\"> <a href=\"/title/" + f.Imdb + "/\" >" + f.NameEn + "</a> (" + f.Year + ") aka <i>\"" + f.Name + "\"</i> </td> </tr>\n");
            }
            sb.Append("</table>\n</div>\n</body></html>\n");
            return sb.ToString();
        }

        static string ImdbLinks(IEnumerable<string> items, string href) =>
            string.Join(", ", items.Select((x, i) => "<a href=\"" + href + (i + 1) + "\">" + x + "</a>"));

        static string ImdbCastTable(Film f, int count, string label)
        {
            var sb = new StringBuilder();
            sb.Append("<table class=\"cast_list\"> <tr><td colspan=\"4\" class=\"castlist_label\">" + label + "</td></tr>\n");
            for (int i = 0; i < Math.Min(count, f.ActorsEn.Count); i++)
            {
                string nm = "nm" + f.Imdb.Substring(2) + (i + 1).ToString("00");
                sb.Append("<tr class=\"" + (i % 2 == 0 ? "odd" : "even") + "\">\n");
                sb.Append("<td class=\"primary_photo\">\n<a href=\"/name/" + nm + "/\" ><img height=\"44\" width=\"32\" alt=\"" + f.ActorsEn[i] + "\" title=\"" + f.ActorsEn[i] + "\" src=\"https://www.imdb.com/images/nopicture/32x44/name.png\" class=\"loadlate\" /></a>          </td>\n");
                sb.Append("<td>\n<a href=\"/name/" + nm + "/\" >" + f.ActorsEn[i] + "</a>          </td>\n<td class=\"ellipsis\">\n...\n</td>\n<td class=\"character\">\nSelf\n</td>\n</tr>\n");
            }
            sb.Append("</table>\n");
            return sb.ToString();
        }

        static string ImdbFilm(Film f)
        {
            string tt = f.Imdb;
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\">\n");
            sb.Append("<link rel=\"canonical\" href=\"https://www.imdb.com/title/" + tt + "/\" />\n");
            sb.Append("<title>" + f.NameEn + " (" + f.Year + ") - IMDb</title>\n");
            sb.Append("<link rel='image_src' href=\"https://www.imdb.com/images/M/" + tt + "._V1_SY1000_CR0,0,675,1000_AL_.jpg\">\n");
            sb.Append("<script type=\"application/ld+json\">{\n  \"@type\": \"Movie\",\n  \"name\": \"" + f.NameEn + "\",\n  \"trailer\": {\n    \"@type\": \"VideoObject\",\n    \"embedUrl\": \"/video/imdb/" + f.Trailer + "\"\n  }\n}</script>\n");
            sb.Append("</head><body>\n");
            sb.Append("<div class=\"ratingValue\"><strong title=\"" + Fmt.Rating1(f.RatingImdb) + " based on user ratings\"><span itemprop=\"ratingValue\">" + Fmt.Rating1(f.RatingImdb) + "</span></strong><span class=\"grey\">/</span><span class=\"grey\" itemprop=\"bestRating\">10</span></div>\n");
            sb.Append("<div class=\"title_wrapper\">\n<h1 class=\"\">" + f.NameEn + "&nbsp;<span id=\"titleYear\">(<a href=\"/year/" + f.Year + "/\">" + f.Year + "</a>)</span></h1>\n");
            sb.Append("<div class=\"originalTitle\">" + f.Name + "<span class=\"description\"> (original title)</span></div>\n");
            sb.Append("<div class=\"subtext\">PG-13 <span class=\"ghost\">|</span> <time datetime=\"PT" + f.DurationMin + "M\">" + (f.DurationMin / 60) + "h " + (f.DurationMin % 60) + "min</time> <span class=\"ghost\">|</span> " + ImdbLinks(f.GenresEn, "/search/title?genres=") + "</div>\n");
            sb.Append("</div>\n");
            sb.Append("<div class=\"plot_summary\">\n<div class=\"credit_summary_item\">\n<h4 class=\"inline\">Director" + (f.DirectorsEn.Count > 1 ? "s" : "") + ":</h4>\n" + ImdbLinks(f.DirectorsEn, "/name/nm" + tt.Substring(2) + "9") + "\n</div>\n</div>\n");
            sb.Append("<div class=\"article\" id=\"titleCast\">\n<h2>Cast</h2>\n");
            sb.Append(ImdbCastTable(f, 5, "Cast overview, first billed only:"));
            sb.Append("<a href=\"/title/" + tt + "/fullcredits?ref_=tt_ov_st_sm\">See full cast</a>\n</div>\n");
            sb.Append("<div class=\"article\" id=\"titleStoryLine\">\n<h2>Storyline</h2>\n<div class=\"inline canwrap\">\n<p>\n<span>" + Paras(f.DescriptionEn, "<br><br>") + "</span>\n</p>\n</div>\n");
            sb.Append("<div class=\"see-more inline canwrap\">\n<h4 class=\"inline\">Genres:</h4>\n" + ImdbLinks(f.GenresEn, "/search/title?genres=") + "\n</div>\n</div>\n");
            sb.Append("<div class=\"article\" id=\"titleDetails\">\n<h2>Details</h2>\n");
            sb.Append("<div class=\"txt-block\">\n<h4 class=\"inline\">Countr" + (f.CountriesEn.Count > 1 ? "ies" : "y") + ":</h4>\n" + ImdbLinks(f.CountriesEn, "/search/title?country_of_origin=") + "\n</div>\n");
            sb.Append("<div class=\"txt-block\">\n<h4 class=\"inline\">Release Date:</h4> " + Fmt.DateEn(f.PremiereUsa) + " (USA)\n<span class=\"see-more inline\"><a href=\"/title/" + tt + "/releaseinfo\">See more</a></span>\n</div>\n");
            sb.Append("<h3 class=\"subheading\">Box Office</h3>\n");
            sb.Append("<div class=\"txt-block\">\n<h4 class=\"inline\">Budget:</h4>$" + Fmt.Commas(f.Budget) + "\n<span class=\"attribute\">(estimated)</span>\n</div>\n");
            sb.Append("<div class=\"txt-block\">\n<h4 class=\"inline\">Gross USA:</h4> $" + Fmt.Commas(f.GrossUsa) + "\n</div>\n");
            sb.Append("<div class=\"txt-block\">\n<h4 class=\"inline\">Cumulative Worldwide Gross:</h4> $" + Fmt.Commas(f.GrossWorld) + ",      </div>\n");
            sb.Append("<div class=\"txt-block\">\n<h4 class=\"inline\">Runtime:</h4>\n<time datetime=\"PT" + f.DurationMin + "M\">" + f.DurationMin + " min</time>\n</div>\n");
            sb.Append("</div>\n</body></html>\n");
            return sb.ToString();
        }

        static string ImdbCredits(Film f)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\">\n<link rel=\"canonical\" href=\"https://www.imdb.com/title/" + f.Imdb + "/fullcredits\" />\n<title>" + f.NameEn + " (" + f.Year + ") - Full Cast &amp; Crew - IMDb</title>\n</head><body>\n");
            sb.Append("<div id=\"fullcredits_content\" class=\"header\">\n<h4 class=\"dataHeaderWithBorder\">Directed by</h4>\n" + ImdbLinks(f.DirectorsEn, "/name/nm" + f.Imdb.Substring(2) + "9") + "\n");
            sb.Append("<h4 name=\"cast\" id=\"cast\" class=\"dataHeaderWithBorder\">Cast (in credits order)</h4>\n");
            sb.Append(ImdbCastTable(f, f.ActorsEn.Count, "Cast (in credits order)"));
            sb.Append("</div>\n</body></html>\n");
            return sb.ToString();
        }

        static string ImdbMedia(Film f)
        {
            var urls = Enumerable.Range(1, f.Frames).Select(i => "https://www.imdb.com/images/M/" + f.Imdb + "_still" + i + "._V1_SX960_CR0,0,960,540_AL_.jpg").ToList();
            var nodes = urls.Select((u, i) => "{\"node\":{\"id\":\"rm" + f.Imdb.Substring(2) + (i + 1) + "\",\"url\":\"" + u + "\",\"height\":540,\"width\":960}}");
            var srcs = urls.Select(u => "{\"src\":\"" + u + "\",\"w\":960,\"h\":540}");
            return "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\">\n<title>" + f.NameEn + " (" + f.Year + ") - Photo Gallery - IMDb</title>\n</head><body>\n" +
                "<script id=\"__NEXT_DATA__\" type=\"application/json\">{\"props\":{\"pageProps\":{\"mediaViewerModel\":{\"allImages\":[" + string.Join(",", srcs) + "]},\"contentData\":{\"images\":{\"edges\":[" + string.Join(",", nodes) + "]}}}}}</script>\n" +
                "</body></html>\n";
        }

        // ------------------------------------------------------------------ kinonews.ru (windows-1251)

        Response Kinonews(Request req)
        {
            var path = req.Path;
            Match m;
            if (path == "/search.php")
                return Response.Html(KnSearch(cat.Search(Param(req.Query, "pattern", Cp1251))), Cp1251);
            if ((m = Regex.Match(path, @"^/movie_(\d+)/?(frames|posters|persons)?/?$")).Success)
            {
                var f = cat.Films.FirstOrDefault(x => x.Kinonews.ToString() == m.Groups[1].Value);
                if (f == null) return NotFound(Cp1251);
                switch (m.Groups[2].Value)
                {
                    case "frames": return Response.Html(KnImages(f, "кадры", f.Frames, "960x540"), Cp1251);
                    case "posters": return Response.Html(KnImages(f, "постеры", f.Posters, "600x900"), Cp1251);
                    // The app reads the persons page as utf-8 (AddEditPage.FilmPageLoader.LoadKinonewsActors), so it is served so.
                    case "persons": return Response.Html(KnPersons(f), Utf8);
                    default: return Response.Html(KnFilm(f), Cp1251);
                }
            }
            if ((m = Regex.Match(path, @"^/trailers/movie_(\d+)/?$")).Success)
                return Response.Html(Trailer(cat.Films.FirstOrDefault(x => x.Kinonews.ToString() == m.Groups[1].Value)?.Name ?? "").Replace("utf-8", "windows-1251"), Cp1251);
            if (path == "/")
                return Response.Html("<!DOCTYPE html>\n<html><head><meta charset=\"windows-1251\"><title>KinoNews.ru</title></head><body>" +
                    string.Concat(cat.Films.Select(f => "\n<a href=\"/movie_" + f.Kinonews + "/\">" + f.Name + "</a>")) + "\n</body></html>\n", Cp1251);
            return NotFound(Cp1251);
        }

        static string KnSearch(List<Film> films)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=windows-1251\"><title>Поиск - KinoNews.ru</title></head><body>\n");
            sb.Append("<h2 class=\"new\">Найдено фильмов: " + films.Count + "</h2>\n<table class=\"searchresult\">\n");
            foreach (var f in films)
            {
                sb.Append("<tr><td style=\"width:90px;\"><img src=\"/images/movies/thumbs/" + f.Kinonews + "_90x135.jpg\" width=90 height=135 alt=\"\">\n");
                sb.Append("<a href=\"/movie_" + f.Kinonews + "/\" class=\"titlefilm\">" + f.Name + "</a> (" + f.NameEn + "), " + f.Year + "<br><span class=\"textgray\">" + string.Join(", ", f.Genres) + "</span></td></tr>\n");
            }
            sb.Append("</table>\n<h2 class=\"new\">Найдено персон: 0</h2>\n</body></html>\n");
            return sb.ToString();
        }

        static string KnLinks(IEnumerable<string> items, string href) =>
            string.Join(", ", items.Select((x, i) => "<a href=\"" + href + (i + 1) + "/\">" + x + "</a>"));

        static string KnFilm(Film f)
        {
            int id = f.Kinonews;
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=windows-1251\"><title>" + f.Name + " (" + f.Year + ") - KinoNews.ru</title></head><body>\n");
            sb.Append("<div class=\"game_column\">\n<div class=\"game_left\">\n<img src=\"https://www.kinonews.ru/images/movies/thumbs/" + id + "_cover_400x600.jpg\" alt=\"" + f.Name + "\">\n</div>\n");
            sb.Append("<div class=\"game_right\">\n<h1 class=\"film\">" + f.Name + "</h1>\n");
            sb.Append("<div itemprop=\"alternativeHeadline\" class=\"entitle\">" + f.NameEn + "</div>\n");
            sb.Append("<table class=\"filmdata\">\n");
            sb.Append("<tr><td>Год выпуска:</td>\n<td><a href=\"/year/" + f.Year + "/\">" + f.Year + "</a></td></tr>\n");
            sb.Append("<tr><td>Страна:</td><td>" + string.Join(", ", f.Countries) + "</td></tr>\n");
            sb.Append("<tr><td class=\"film-rubrpers\" style=\"width:140px;\">Жанр:</td><td class=\"textgray\">" + KnLinks(f.Genres, "/genre/") + "</td></tr>\n");
            sb.Append("<tr><td>Режиссеры:</td><td>" + KnLinks(f.Directors, "/person/" + id + "0") + "</td></tr>\n");
            sb.Append("<tr><td>Актеры:</td>\n<td>" + KnLinks(f.Actors.Take(5), "/person/" + id + "1") + ", ...</td></tr>\n");
            sb.Append("<tr><td>Премьера в мире:</td><td>" + Fmt.DateRu(f.PremiereWorld) + "</td></tr>\n");
            sb.Append("<tr><td>Премьера в России:</td><td>" + Fmt.DateRu(f.PremiereRu) + "</td></tr>\n");
            sb.Append("<tr><td>Бюджет фильма:</td><td>$" + Fmt.Spaced(f.Budget) + "</td></tr>\n");
            sb.Append("<tr><td>Кассовые сборы:</td><td>$" + Fmt.Spaced(f.GrossWorld) + "</td></tr>\n");
            sb.Append("<tr><td>Продолжительность:</td><td>" + f.DurationMin + " мин.</td></tr>\n");
            sb.Append("</table>\n");
            sb.Append("<a href=\"/movie_" + id + "/persons/\" title=\"Полный список персон\" class=\"red\">Все актеры и съемочная группа</a>\n");
            sb.Append("</div>\n</div>\n");
            sb.Append("<div itemprop=\"description\" class=\"textart15\">" + Paras(f.Description, "<br>\n<br>\n") + "</div>\n");
            sb.Append("<div class=\"pers-all\"><a href=\"/trailers/movie_" + id + "/\">Все трейлеры</a></div>\n");
            sb.Append("<div class=\"pers-all\"><a href=\"/movie_" + id + "/frames/\">Все кадры</a></div>\n");
            sb.Append("<div class=\"pers-all\"><a href=\"/movie_" + id + "/posters/\">Все постеры</a></div>\n");
            sb.Append("</body></html>\n");
            return sb.ToString();
        }

        static string KnImages(Film f, string what, int count, string size)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=windows-1251\"><title>" + f.Name + " - " + what + " - KinoNews.ru</title></head><body>\n");
            sb.Append("<h1 class=\"film\">" + f.Name + ": " + what + "</h1>\n");
            string kind = what == "кадры" ? "frames" : "posters";
            for (int i = 1; i <= count; i++)
                sb.Append("<div class=\"main_movies\"><a href=\"/movie_" + f.Kinonews + "/" + kind + "/" + i + "/\"><img src=\"/images/" + kind + "/thumbs/" + f.Kinonews + "_" + i + "_" + size + ".jpg\" alt=\"\"></a></div>\n");
            sb.Append("</body></html>\n");
            return sb.ToString();
        }

        static string KnPersons(Film f)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + f.Name + " - актеры и съемочная группа - KinoNews.ru</title></head><body>\n");
            sb.Append("<div class=\"stramplua\">Режиссеры</div>\n");
            for (int i = 0; i < f.Directors.Count; i++) sb.Append("<h3><a href='/person/" + f.Kinonews + "0" + (i + 1) + "/'>" + f.Directors[i] + "</a></h3>\n");
            sb.Append("<hr>\n<div class=\"stramplua\">Актеры и роли</div>\n");
            for (int i = 0; i < f.Actors.Count; i++) sb.Append("<h3><a href='/person/" + f.Kinonews + "1" + (i + 1) + "/'>" + f.Actors[i] + "</a></h3>\n<div class=\"role\">роль</div>\n");
            sb.Append("<hr>\n</body></html>\n");
            return sb.ToString();
        }

        // ------------------------------------------------------------------ kinorium.com (utf-8)

        Response Kinorium(Request req)
        {
            var path = req.Path;
            Match m;
            if (path == "/search/" || path == "/search")
                return Response.Html(KrSearch(cat.Search(Param(req.Query, "q", Utf8))), Utf8);
            if ((m = Regex.Match(path, @"^/(\d+)/?(gallery/poster|gallery|cast|video)?/?$")).Success)
            {
                var f = cat.Films.FirstOrDefault(x => x.Kinorium.ToString() == m.Groups[1].Value);
                if (f == null) return NotFound(Utf8);
                string img = "https://ru.kinorium.com/img/";
                switch (m.Groups[2].Value)
                {
                    case "gallery": return Response.Html(Gallery(f.Name, img + "frames/" + f.Kinorium + "_", "_960x540.jpg", f.Frames), Utf8);
                    case "gallery/poster": return Response.Html(Gallery(f.Name, img + "posters/" + f.Kinorium + "_", "_600x900.jpg", f.Posters), Utf8);
                    case "cast": return Response.Html(KrCast(f), Utf8);
                    case "video": return Response.Html(Trailer(f.Name), Utf8);
                    default: return Response.Html(KrFilm(f), Utf8);
                }
            }
            if (path == "/")
                return Response.Html("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Кинориум</title></head><body>" +
                    string.Concat(cat.Films.Select(f => "\n<a href='/" + f.Kinorium + "/'>" + f.Name + "</a>")) + "\n</body></html>\n", Utf8);
            return NotFound(Utf8);
        }

        static string KrSearch(List<Film> films)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html lang='ru'><head><meta charset='utf-8'><title>Поиск — Кинориум</title></head><body>\n");
            sb.Append("<h1 class='search-page__title'>Фильмы</h1>\n<div class='search-page__list'>\n");
            foreach (var f in films)
            {
                sb.Append("<div class='item'><div class='search-page__item-poster'><img src='https://ru.kinorium.com/img/posters/" + f.Kinorium + "_small_100x150.jpg' alt=''></div>\n");
                sb.Append("<h3 class='search-page__item-title link-info-movie' data-id='" + f.Kinorium + "'> <a href='/" + f.Kinorium + "/' class='search-page__title-link search-page__item-title-text'>" + f.Name + "</a></h3>\n");
                sb.Append("<small class='cut_text'>" + f.Year + ", " + f.NameEn + "</small>\n");
                sb.Append("<div class='clear'></div></div>\n");
            }
            sb.Append("</div>\n<h1 class='search-page__title-person'>Персоны</h1>\n<div class='search-page__list'></div>\n</body></html>\n");
            return sb.ToString();
        }

        static string KrFilm(Film f)
        {
            int id = f.Kinorium;
            var sb = new StringBuilder();
            string desc = Paras(f.Description, " ");
            sb.Append("<!DOCTYPE html>\n<html lang='ru'><head><meta charset='utf-8'><title>" + f.Name + " (" + f.Year + ") — Кинориум</title>\n");
            sb.Append("<meta property=\"og:description\" content=\"" + desc + "\">\n</head><body>\n");
            sb.Append("<div class='film-page__poster'>\n<img src='https://ru.kinorium.com/img/posters/" + id + "_small_200x300.jpg' data-photo='https://ru.kinorium.com/img/posters/" + id + "_big_600x900.jpg' alt='' class='film-page__poster-img'>\n</div>\n");
            sb.Append("<div class='film-page__title'>\n<h1 class='film-page__title-text film-page__itemprop' itemprop=\"name\">" + f.Name + "</h1>\n");
            sb.Append("<span itemprop=\"alternativeHeadline\" class='film-page__orig_with_comment'>" + f.NameEn + "</span>\n");
            sb.Append("<meta itemprop=\"dateCreated\" content=\"" + f.Year + "\">\n</div>\n");
            sb.Append("<div class='ratingsBlock'>\n<span class='rating-imdb'>IMDb <span class='value'>" + Fmt.Rating1(f.RatingImdb) + "</span></span>\n");
            sb.Append("<span class='rating-kp'>Кинопоиск<span class='value'>" + Fmt.Rating2(f.RatingKp) + "</span></span>\n</div>\n");
            sb.Append("<ul class='film-page__genres genres'>\n");
            foreach (var g in f.Genres) sb.Append("<li itemprop=\"genre\" content=\"" + g + "\"><a href='/movies/genre/" + Uri.EscapeDataString(g) + "/'>" + g + "</a></li>\n");
            sb.Append("</ul>\n");
            sb.Append("<table class='infotable'>\n");
            sb.Append("<tr><td class='legend'><b>страна</b></td>\n<td class='data'>" + string.Join(", ", f.Countries.Select((c, i) => "<a href='/movies/country/" + (i + 1) + "/'>" + c + "</a>")) + "</td></tr>\n");
            sb.Append("<tr><td class='legend'><b>длительность</b></td> <td class='data'>" + (f.DurationMin >= 60 ? (f.DurationMin / 60) + " ч " + (f.DurationMin % 60) + " мин" : f.DurationMin + " мин") + "</td></tr>\n");
            sb.Append("<tr><td class='legend'>премьера: Мир</td><td>" + Fmt.DateRu(f.PremiereWorld) + "</td></tr>\n");
            sb.Append("<tr><td class='legend'>премьера: США</td><td>" + Fmt.DateRu(f.PremiereUsa) + "</td></tr>\n");
            sb.Append("<tr><td class='legend'>премьера: РФ</td><td><a href='/movies/premier/" + f.PremiereRu + "/'>" + Fmt.DateRu(f.PremiereRu) + "</a></td></tr>\n");
            sb.Append("</table>\n");
            sb.Append("<div class='box-office'>\n");
            sb.Append("<div class='box-budget'>бюджет <span class='box-budget-tooltip'>$" + Fmt.Spaced(f.Budget) + "</span></div>\n");
            sb.Append("<div class='box-world'>сборы в мире <span class='box-world-gross-tooltip'> <span class='film-page__gross-switcher-control'>$" + Fmt.Spaced(f.GrossWorld) + "</span></span></div>\n");
            sb.Append("<div class='box-usa'>сборы в США <span class='gross-tooltip-usa'> <span class='film-page__gross-switcher-control'>$" + Fmt.Spaced(f.GrossUsa) + "</span></span></div>\n");
            sb.Append("<div class='box-ru'>сборы в РФ <span class='box-gross__info box-gross-tooltip'> <span class='film-page__gross-switcher-control'>" + Fmt.Spaced(f.GrossRuRub) + " <span class='currency'>руб.</span></span></span></div>\n");
            sb.Append("</div>\n");
            sb.Append("<div class='film-page__cast-block'>\n<h2 class='film-page__cast-title'>в главных ролях</h2>\n<div class='film-page__main-cast'>\n");
            foreach (var a in f.Actors.Take(5).Select((x, i) => (x, i)))
                sb.Append("<div class='item'><a href='/name/" + id + "1" + (a.i + 1) + "/' class=\"link-info-persona-type-persona film-page__main-cast-info\" itemprop=\"url\"> <span class='title'> <span class='cast__name-wrap cast__name-wrap_cut' itemprop=\"name\" content=\"" + a.x + "\">" + a.x + "</span></span></a></div>\n");
            sb.Append("<div class='item slider_button-all'><a href='/" + id + "/cast/'>все актёры</a></div>\n</div>\n</div>\n");
            sb.Append("<div class=\"role actor_list\"> <h2 class='cast__title'>режиссёр</h2>\n");
            foreach (var d in f.Directors.Select((x, i) => (x, i)))
                sb.Append("<div class='cast__item'><a href='/name/" + id + "0" + (d.i + 1) + "/'><span class='title' itemprop=\"name\" content=\"" + d.x + "\">" + d.x + "</span></a></div>\n");
            sb.Append("</div>\n<div class=\"role actor_list\"> <h2 class='cast__title'>сценарист</h2>\n</div>\n");
            sb.Append("</body></html>\n");
            return sb.ToString();
        }

        static string KrCast(Film f)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html lang='ru'><head><meta charset='utf-8'><title>" + f.Name + " — актёры и съёмочная группа — Кинориум</title></head><body>\n");
            sb.Append("<h1 class='cast-page__title'> Режиссёры </h1>\n");
            foreach (var d in f.Directors) sb.Append("<div class='cast-page__item'><h5 class='cast-page__item-name' itemprop=\"name\">" + d + "</h5></div>\n");
            sb.Append("<h1 class='cast-page__title'> Актёры </h1>\n");
            foreach (var a in f.Actors) sb.Append("<div class='cast-page__item'><h5 class='cast-page__item-name' itemprop=\"name\">" + a + "</h5><div class='cast-page__item-role'>роль</div></div>\n");
            sb.Append("<h1 class='cast-page__title'> Сценаристы </h1>\n");
            sb.Append("</body></html>\n");
            return sb.ToString();
        }
    }
}
