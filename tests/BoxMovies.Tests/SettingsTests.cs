/*
 * Walks the settings pages and the sort page through touches, checking both the screen and what
 * lands on disk. On disk it checks the base file size before and after vacuuming, the settings
 * XML, and the word tables in the base. Text and Rows read single labels and list rows out of the
 * printed screen. Several tests dispose the phone and set it to null so the next Do relaunches the
 * app. This shows that values survive a restart rather than living only in memory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using SQLite;
using Xunit;

namespace BoxMovies.Tests
{
    // Settings (base info and VACUUM, loading, the six word lists), sort and About.
    public class SettingsTests : PhoneTest
    {
        /// <summary>
        /// The same file PhoneTest writes, read fresh each time to see what the app saved.
        /// </summary>
        static string SettingsXml => File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Settings.xml"));

        /// <summary>
        /// Takes the last line naming the control and returns the text between its first pair of
        /// quotes.
        /// </summary>
        static string Text(string shown, string name) =>
            shown.Split('\n').Last(l => l.Contains(" " + name + " \"")).Split('"')[1];

        // The first text of each row of the list.
        static string[] Rows(string shown, string list)
        {
            // Rows are the lines numbered with the list's node number and a dot; for example, a
            // list printed as #4 has rows #4.0 and #4.1. Only the text before " | " is kept, with
            // the selected mark removed.
            var lines = shown.Split('\n');
            var number = lines.Last(l => l.Contains(" ListView " + list + " ")).Split(' ')[0] + ".";
            return lines.SkipWhile(l => !l.Contains(" ListView " + list + " ")).Where(l => l.StartsWith(number)).Select(l => l.Substring(l.IndexOf(' ') + 1).Split(" | ")[0].Replace(" (selected)", "").Trim()).ToArray();
        }

        [Fact]
        public void BaseSettingsShowTheBaseAndVacuumShrinksIt()
        {
            // With no active base, the base page only shows a toast. The phone is then dropped so
            // the next launch reads the new base.
            Assert.Contains("TOAST: База не подключена!", Do("tap #2", "tap Настройки", "tap База"));
            phone.Dispose();
            phone = null;

            var film = new Film("Северный ветер", "2015");
            // 2 << 20 gives 2,097,152 bytes of image. The row is then deleted, so the file keeps
            // its pages but holds no data for VACUUM to reclaim.
            film.Movie.ImagesFilm = new byte[2 << 20];
            var path = MakeBase("Фильмы", film);
            using (var db = new SQLiteConnection(path)) db.Execute("DELETE FROM Movies");
            var before = new FileInfo(path).Length;

            var page = Do("tap #2", "tap Настройки", "tap База", "show");
            Assert.Equal("Фильмы", Text(page, "lbNameBase"));
            // The size label must match the app's own formatter applied to the file length.
            Assert.Equal(Data.NumToStringFormat(before), Text(page, "lbSizeBase"));
            var free = Text(page, "lbFreeSize").Split(' ');
            // The unit's index in Б, КБ, МБ, ГБ gives the power of 1024; for example, with "1,5
            // ГБ" the free bytes are divided by 1024 cubed. The number is parsed in the current
            // culture and may drift by 5%.
            var drive = new DriveInfo(Android.OS.Environment.DataDirectory.Path).AvailableFreeSpace / Math.Pow(1024, Array.IndexOf(new[] { "Б", "КБ", "МБ", "ГБ" }, free[1]));
            Assert.InRange(double.Parse(free[0], CultureInfo.CurrentCulture), drive * 0.95, drive * 1.05);

            page = Do("tap btnOptimize", "show");
            Assert.Contains("Оптимизация базы завершена!", page);
            var after = new FileInfo(path).Length;
            // A file below a tenth of its former size shows the freed image pages were dropped.
            Assert.True(after < before / 10);
            Assert.Equal(Data.NumToStringFormat(after), Text(page, "lbSizeBase"));
        }

        [Fact]
        public void LoadSettingsAreKeptAcrossARestart()
        {
            // Typed 5x is stored as 5, and going back saves the page.
            Do("tap #2", "tap Настройки", "tap Загрузка данных", "type enCountFrames 5x", "toggle swActors", "type enCountActors 12", "back");
            Assert.Contains("<CountAutoImage>5</CountAutoImage>", SettingsXml);
            phone.Dispose();
            phone = null;

            var page = Do("tap #2", "tap Настройки", "tap Загрузка данных", "show");
            Assert.Contains("Entry enCountFrames \"5\"", page);
            Assert.Contains("Switch swActors on", page);
            Assert.Contains("Entry enCountActors \"12\"", page);
            // After relaunch the settings class holds the saved values; they are read on the UI
            // thread.
            Assert.True(phone.Invoke(() => SettingApp.CountAutoImage == 5 && SettingApp.loadAllActors && SettingApp.loadAllActors_count == 12));
        }

        [Fact]
        public void WordListsSearchAddEditAndDeleteWithTheFilmsLinks()
        {
            // The film's genres are linked so the later deletion can be checked against the link
            // table.
            var path = MakeBase("Фильмы", new Film("Северный ветер", "2015") { Genres = "Драма, Комедия" });
            Do("tap #2", "tap Настройки");
            var entries = new[] { "Страны", "Жанры", "Режиссёры", "Актеры", "Теги", "Расположение фильмов" };
            var picked = new[] { "Страны", "Жанры", "Режиссеры", "Актеры", "Теги", "Расположение" };
            // Some menu entries and picker titles are spelled differently; for example, Режиссёры
            // opens the list titled Режиссеры.
            for (int i = 0; i < entries.Length; i++)
                Assert.Contains($"Picker picker \"{picked[i]}\"", Do($"tap {entries[i]}", "show", "tap закрыть"));

            // A new base already holds four locations, shown in name order.
            Assert.Equal(new[] { "HDD", "USB", "DVD", "Blu-ray Disc" }.OrderBy(n => n), Rows(Do("tap Расположение фильмов", "show"), "lvList"));
            Do("pick picker Жанры", "type enSearch дра");
            // Search matches anywhere in the name, so дра also finds Мелодрама.
            Assert.Equal(new[] { "Драма", "Мелодрама" }, Rows(Do("show"), "lvList"));

            // Each tap on добавить is followed by the text for its prompt. The new name shows
            // capitalised, and adding драма a second time still leaves a single Драма.
            Do("tap добавить", "драмеди", "tap добавить", "драма");
            Assert.Equal(new[] { "Драма", "Драмеди", "Мелодрама" }, Rows(Do("show"), "lvList"));
            // Row 0 is Драма, and the edit icon renames it to трагедия; emptying the search then
            // shows every row again.
            Do("tap #4.0", "tap \\uf044", "трагедия", "type enSearch ");
            using (var db = new SQLiteConnection(path))
            {
                Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM Genres WHERE Name = 'Драмеди'"));
                Assert.Equal(0, db.ExecuteScalar<int>("SELECT count(*) FROM Genres WHERE Name = 'Драма'"));
            }
            Assert.Contains("Трагедия", Rows(Do("show"), "lvList"));

            // The first delete is cancelled and the second confirmed, so only Комедия is removed.
            Do("type enSearch ком", "tap #4.0", "tap \\uf2ed", "Отмена", "tap \\uf2ed", "Удалить");
            Assert.Empty(Rows(Do("show"), "lvList"));
            using (var db = new SQLiteConnection(path))
            {
                Assert.Equal(0, db.ExecuteScalar<int>("SELECT count(*) FROM Genres WHERE Name = 'Комедия'"));
                // Removing Комедия removes its link as well. The one link left joins the renamed
                // Трагедия, and a dangling link would show up here as a null from the LEFT JOIN.
                Assert.Equal(new[] { "Трагедия" }, db.QueryScalars<string>("SELECT g.Name FROM LinksGenres l LEFT JOIN Genres g ON g.id = l.GenresID"));
            }
        }

        [Fact]
        public void SortPageSavesAndAppliesEveryFieldBothWays()
        {
            // Builds films whose order differs under every sort key.
            Film F(string name, string alt, string year, int day, string imdb, string kino)
            {
                var f = new Film(name, year, alt);
                f.Movie.DateAdd = new DateTime(2020, 1, day);
                f.Movie.IMDb = imdb;
                f.Movie.Kinopoisk = kino;
                return f;
            }
            MakeBase("Фильмы", F("Бета", "Zeta", "2001", 2, "7.1", "6.0"), F("Альфа", "Yankee", "2010", 3, "5.5", "8.2"), F("Гамма", "Xray", "1995", 1, "9.0", "7.0"));
            var orders = new (string label, string key, string[] asc)[]
            {
                ("Ориг. названию", "AltName", new[] { "Гамма", "Альфа", "Бета" }),
                ("Году выхода", "Year", new[] { "Гамма", "Бета", "Альфа" }),
                ("Дате добавления", "DateAdd", new[] { "Гамма", "Бета", "Альфа" }),
                ("Рейтингу IMDb", "IMDb", new[] { "Альфа", "Бета", "Гамма" }),
                ("Рейтингу КиноПоиск", "Kinopoisk", new[] { "Бета", "Гамма", "Альфа" }),
                ("Названию", "Name", new[] { "Альфа", "Бета", "Гамма" }),
            };
            string[] Names() => Rows(Do("show"), "listView_films");

            // NameCheck carries the mark while Name is the current key; ОТМЕНА then closes the
            // page without a change.
            Assert.Contains("Label NameCheck \"\\uf00c\"\n", Do("tap #8", "tap Названию", "show"));
            Do("tap ОТМЕНА");
            // Each pass picks a key and checks both the saved key and the ascending order. It then
            // flips to descending, then flips back so the next key starts ascending.
            foreach (var (label, key, asc) in orders)
            {
                Do("tap #8", $"tap {label}");
                Assert.Contains($"<Sort>{key}</Sort>", SettingsXml);
                Assert.Equal(asc, Names());
                Do("tap #8", "tap sortText");
                Assert.Contains("<SortASC_DESC>DESC</SortASC_DESC>", SettingsXml);
                Assert.Equal(asc.Reverse(), Names());
                Do("tap #8", "tap sortText");
            }

            // Year descending is saved and survives the relaunch: 2010, 2001, 1995 gives Альфа,
            // Бета, Гамма.
            Do("tap #8", "tap Году выхода", "tap #8", "tap sortText");
            phone.Dispose();
            phone = null;
            Assert.Equal(new[] { "Альфа", "Бета", "Гамма" }, Names());
        }

        [Fact]
        public void AboutShowsTheVersionAndOpensTheLinks()
        {
            // The expected version is the versionName attribute in the manifest's android
            // namespace.
            var version = (string)System.Xml.Linq.XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")).Root
                .Attribute(System.Xml.Linq.XName.Get("versionName", "http://schemas.android.com/apk/res/android"));
            Assert.Contains($"Label labelVersionApp \"Версия {version}\"", Do("tap #2", "tap О приложении", "show"));
            // The links are not shown in the app; each one appears as an OPEN line in the output.
            Assert.Contains("OPEN: https://app-site.example/", Do("tap Сайт программы"));
            Assert.Contains("OPEN: mailto:feedback@app-site.example", Do("tap Обратная связь"));
            // Closing the about page returns to the film list page.
            Assert.Contains("PAGE DetailPage", Do("tap Закрыть", "show"));
            Assert.Contains("OPEN: https://boxmovies.example/", Do("tap #2", "tap ПК версия"));
        }
    }
}
