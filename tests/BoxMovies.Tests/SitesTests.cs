/*
 * Drives the app's film-site features through scripted phone commands passed to Do, then checks
 * the text dump that "show" returns. Covered are site search, filling the form, loading the cast,
 * picking frames by hand, the kinopoisk captcha and a failed connection. Each test first builds a
 * base with MakeBase, then usually reaches the search page through Search. SitesProxy runs when
 * the test assembly loads. It starts the Sites stub process, reads the proxy address from its
 * first output line, and sets proxy and certificate variables so the app's site traffic reaches
 * the stubs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

namespace BoxMovies.Tests
{
    // The film sites jobs, against stubs/Sites started once for the whole run (below). Each test starts as a
    // new install: no captcha cookie yet, so kinopoisk asks for its captcha first.
    public class SitesTests : PhoneTest
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so this reset runs before every test.
        /// </summary>
        public SitesTests() => Data.cookies = null;

        /// <summary>
        /// Command that passes the captcha in the WebView; Search and the frames test append it
        /// only for kinopoisk.ru.
        /// </summary>
        const string Captcha = "tap Я не робот";

        /// <summary>
        /// Builds the search script: open the search page, choose the site, type the name, press
        /// load. For example, Search("imdb.com", "X") gives four commands, while kinopoisk.ru adds
        /// the captcha tap as a fifth.
        /// </summary>
        static string[] Search(string site, string name) => new[] { "tap #9", "pick pSiteData " + site, "type enName " + name, "tap btnLoad" }
            .Concat(site == "kinopoisk.ru" ? new[] { Captcha } : new string[0]).ToArray();

        // The text a `show` line gives a named view ("" when it only shows its placeholder).
        static string Value(string show, string name) => Regex.Match(show, " " + name + " \"((?:[^\"\\\\]|\\\\.)*)\"").Groups[1].Value;

        /// <summary>
        /// Each row gives the site, the expected first list row, and the expected form fields as
        /// name=value pairs joined by "|".
        /// </summary>
        [Theory]
        [InlineData("kinopoisk.ru", "Северный ветер | North Wind | год 2015",
            "enName=Северный ветер|enAltName=North Wind|pickerYear=2015|enPremWorld=24 марта 2015|enPremRu=13 октября 2015|enBudget=$15 000 000|" +
            "enSborWorld=$40 250 000|enSborUsa=$25 100 000|enSborRu=$2 300 000|enDuration=112|enRatingK=7.81|enRatingI=7.4|enUrlK=https://www.kinopoisk.ru/film/1001/|" +
            "enCountry=США, Канада|enGenry=Драма, Триллер|enDirected=Андрей Соколов|enActors=Михаил Орлов, Анна Белова, Пётр Карпов, Ольга Литвинова, Денис Фролов|" +
            "enUrlTrailer=https://www.kinopoisk.ru/film/1001/video/")]
        [InlineData("imdb.com", "North Wind | Северный ветер | год 2015",
            "enName=North Wind|enAltName=Северный ветер|pickerYear=2015|enPremRu=27 March 2015|enBudget=$15,000,000|enSborWorld=$40,250,000|enSborUsa=$25,100,000|" +
            "enDuration=112|enRatingI=7.4|enUrlI=https://www.imdb.com/title/tt9000001/|enCountry=USA, Canada|enGenry=Drama, Thriller|enDirected=Andrey Sokolov|" +
            "enActors=Mikhail Orlov, Anna Belova, Pyotr Karpov, Olga Litvinova, Denis Frolov|enUrlTrailer=https://www.imdb.com/video/imdb/vi9000101")]
        [InlineData("kinonews.ru", "Северный ветер | North Wind | год 2015",
            "enName=Северный ветер|enAltName=North Wind|pickerYear=2015|enPremWorld=24 марта 2015|enPremRu=13 октября 2015|enBudget=$15 000 000|" +
            "enSborWorld=$40 250 000|enDuration=112|enCountry=США, Канада|enGenry=Драма, Триллер|enDirected=Андрей Соколов|" +
            "enActors=Михаил Орлов, Анна Белова, Пётр Карпов, Ольга Литвинова, Денис Фролов|enUrlTrailer=https://www.kinonews.ru/trailers/movie_5001/")]
        [InlineData("kinorium.com", "Северный ветер | North Wind | год 2015",
            "enName=Северный ветер|enAltName=North Wind|pickerYear=2015|enPremWorld=24 марта 2015|enPremRu=13 октября 2015|enBudget=$15 000 000|" +
            "enSborWorld=$40 250 000|enSborUsa=$25 100 000|enSborRu=₽138 000 000|enDuration=112|enRatingK=7.81|enRatingI=7.4|enCountry=США, Канада|" +
            "enGenry=Драма, Триллер|enDirected=Андрей Соколов|enActors=Михаил Орлов, Анна Белова, Пётр Карпов, Ольга Литвинова, Денис Фролов|" +
            "enUrlTrailer=https://ru.kinorium.com/7001/video/")]
        public void SearchListsTheMatchesAndTheChosenFilmFillsTheFormWithItsCoverAndFrames(string site, string firstRow, string fields)
        {
            MakeBase("Фильмы");

            // The empty search leaves the app on the search page, so the next search is typed into
            // its own enSearch field.
            var nothing = Do(Search(site, "Ничего").Append("show").ToArray());
            Assert.Contains("PAGE SearchFilmSitePage", nothing);
            Assert.Contains("Label lbInfo \"Ни одного фильма с таким названием не найдено.\"", nothing);

            var found = Do("type enSearch Северный", "tap #3", "show");
            Assert.Contains("ListView lvFilms (2 rows)", found);
            Assert.Contains("#4.0 " + firstRow, found);

            // Tapping the first row opens the add form, filled from that film's page.
            var form = Do("tap #4.0", "show");
            Assert.Contains("PAGE AddEditPage", form);
            // Split('=', 2) cuts only at the first '=', so a value holding '=' stays whole.
            foreach (var field in fields.Split('|').Select(f => f.Split('=', 2)))
                Assert.Equal(field[1], Value(form, field[0]));
            // Only the start of the description is checked; imdb.com gives it in English, the
            // other sites in Russian.
            Assert.StartsWith(site == "imdb.com" ? "Meteorologist Pavel" : "Метеоролог Павел", Value(form, "enDesc"));
            Assert.Contains("Image imgCover (image)", form);
            // The film has four frames; the setting is three.
            Assert.Contains("CollectionView cvFrames (3 rows)", form);
        }

        [Fact]
        public void AKinonewsPageWithoutCountriesOrGenresLeavesThemEmptyAndFillsTheRest()
        {
            MakeBase("Фильмы");
            var form = Do(Search("kinonews.ru", "Лунная").Concat(new[] { "tap #4.0", "show" }).ToArray());
            Assert.Equal(("Лунная станция", "", "", "Виктор Ланской"), (Value(form, "enName"), Value(form, "enCountry"), Value(form, "enGenry"), Value(form, "enDirected")));
        }

        [Theory]
        [InlineData("kinopoisk.ru", "Мария Крылова")]
        [InlineData("imdb.com", "Maria Krylova")]
        [InlineData("kinonews.ru", "Мария Крылова")]
        [InlineData("kinorium.com", "Мария Крылова")]
        public void LoadAllActorsTakesTheFullCastUpToTheSetting(string site, string eighth)
        {
            MakeBase("Фильмы");
            // Turns on swActors and sets the actor count to 8 under the data-loading settings
            // before any search.
            var settings = Do("tap #2", "tap Настройки", "tap Загрузка данных", "toggle swActors", "type enCountActors 8", "show");
            Assert.Contains("Switch swActors on", settings);
            Do("tap #3", "back");

            // The actors field is one string joined by ", ", so splitting it counts the names.
            var actors = Value(Do(Search(site, "Северный").Concat(new[] { "tap #4.0", "show" }).ToArray()), "enActors").Split(", ");
            // Twelve actors on the cast page, five on the film page.
            Assert.Equal(8, actors.Length);
            // The eighth name exists only on the cast page, so finding it proves the full cast was
            // loaded.
            Assert.Equal(eighth, actors[7]);
        }

        /// <summary>
        /// The frame source is picked by its label in pSiteFrame, and kinorium.com's posters give
        /// fewer items than the other sites.
        /// </summary>
        [Theory]
        [InlineData("kinopoisk.ru", 4)]
        [InlineData("imdb.com", 4)]
        [InlineData("kinonews.ru (кадры)", 4)]
        [InlineData("kinorium.com (постеры)", 2)]
        public void FramesByHandShowTheSitesFramesAndAddTheCheckedOnes(string site, int count)
        {
            MakeBase("Фильмы");
            // The frame search starts from "tap Кадры" rather than btnLoad.
            var lines = new[] { "tap #9", "type enName Северный", "pick pSiteFrame " + site, "tap Кадры" };
            var search = Do(lines.Concat(site == "kinopoisk.ru" ? new[] { Captcha } : new string[0]).Append("show").ToArray());
            Assert.Contains("ListView lvFilms (2 rows)", search);

            var frames = Do("tap #4.0", "show");
            Assert.Contains("PAGE LoadFramePage", frames);
            Assert.Contains($"CollectionView cvFrames ({count} rows)", frames);

            // Two frames are checked, so the form is expected to hold exactly those two.
            var form = Do("toggle #5.0", "toggle #5.1", "tap Добавить", "show");
            Assert.Contains("PAGE AddEditPage", form);
            Assert.Contains("CollectionView cvFrames (2 rows)", form);
        }

        [Fact]
        public void KinopoiskCaptchaOpensInTheWebViewAndPassingItCompletesTheSearch()
        {
            MakeBase("Фильмы");
            // A cookie the site set earlier with a comma in its value, which System.Net can't hold.
            Android.Webkit.CookieManager.Instance.SetCookie("https://www.kinopoisk.ru/", "yp=1,2");
            // Written out instead of using Search, so the captcha page can be checked before it is
            // passed.
            var captcha = Do("tap #9", "pick pSiteData kinopoisk.ru", "type enName Северный", "tap btnLoad", "show");
            Assert.Contains("PAGE YaCaphaPage", captcha);
            Assert.Contains("WebView wv \"https://www.kinopoisk.ru/showcaptcha?", captcha);
            Assert.Contains("#1.0 Я не робот", captcha);

            // Passing the captcha returns to the search page with the results already loaded.
            var found = Do(Captcha, "show");
            Assert.Contains("PAGE SearchFilmSitePage", found);
            Assert.Contains("#4.0 Северный ветер | North Wind | год 2015", found);
        }

        [Fact]
        public void WithTheSitesNotRunningASearchSaysItCannotConnect()
        {
            MakeBase("Фильмы");
            // Port 0 lets the system pick a free port. Stopping the listener at once leaves a port
            // with nothing behind it, so a proxy pointing there fails to connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var dead = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + dead);
            try
            {
                Assert.Contains("TOAST: Не удалось подключится к сайту.", Do(Search("kinonews.ru", "Северный")));
            }
            finally
            {
                // Restoring the proxy in finally keeps later tests reaching the stubs even when
                // the assertion fails.
                WebRequest.DefaultWebProxy = proxy;
            }
        }
    }

    // One stubs/Sites for the whole run, started before anything in the test process uses HTTP (.NET reads
    // the proxy variables once; OpenSSL reads SSL_CERT_FILE from the process environment, hence setenv too).
    static class SitesProxy
    {
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Runs once when the test assembly loads, before any test code.
        /// </summary>
        [ModuleInitializer]
        internal static void Start()
        {
            // The process id in the folder name keeps concurrent test runs from sharing a path.
            var ca = Path.Combine(Path.GetTempPath(), "boxmovies-tests-sites-" + Environment.ProcessId, "ca.pem");
            // DOTNET_HOST_PATH, when set, names the dotnet host in use; otherwise "dotnet" is
            // looked up on PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Sites.dll"));
            start.ArgumentList.Add("0");
            start.ArgumentList.Add(ca);
            var sites = Process.Start(start);
            // Kill throws InvalidOperationException if the stub process has already ended; that
            // case is ignored.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { sites.Kill(); } catch (InvalidOperationException) { } };
            var ready = sites.StandardOutput.ReadLine() ?? "";
            var proxy = "http://" + Regex.Match(ready, @"^PROXY (\S+) CA").Groups[1].Value;
            // Both proxy variables get the same address, so plain and TLS requests go through the
            // stub.
            foreach (var (name, value) in new[] { ("HTTPS_PROXY", proxy), ("HTTP_PROXY", proxy), ("SSL_CERT_FILE", ca) })
            {
                Environment.SetEnvironmentVariable(name, value);
                // Overwrite 1 replaces any value the process already had.
                setenv(name, value, 1);
            }
        }
    }
}
