/*
 * Shared groundwork for the app tests. Each test gets an empty bases folder and a settings file
 * naming no active base, may then write a base with MakeBase, and starts the app lazily on its
 * first Do. MakeBase writes films with SQLite into the app's own tables and word links, then makes
 * that file the active base in the settings the app reads at launch. Do feeds touch lines to the
 * phone, joins what they print and fails if the app crashed. Tests run one at a time because they
 * share the folder, the settings file and the static paths.
 */
using System;
using System.IO;
using System.Linq;
using Android.StandIn;
using BoxMovies.Droid;
using SkiaSharp;
using SQLite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoxMovies.Tests
{
    // Each test starts the app on a clean stand-in phone: empty storage and default settings. A test may
    // write a base through the app's own classes before the first touch starts the app.
    public abstract class PhoneTest : IDisposable
    {
        /// <summary>
        /// One root per process keeps separate test runs from sharing storage.
        /// </summary>
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "boxmovies-tests-" + Environment.ProcessId);
        protected static readonly string Bases;
        static readonly string SettingsFile;

        /// <summary>
        /// Prepare must run first, because the bases and settings paths are read from the
        /// environment it sets up.
        /// </summary>
        static PhoneTest()
        {
            Phone.Prepare(Root);
            Bases = Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDocuments).AbsolutePath, "BoxMovies");
            SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Settings.xml");
        }

        protected Phone phone;

        protected PhoneTest()
        {
            // The folder is wiped and recreated for each test, so no base from an earlier test is
            // found.
            if (Directory.Exists(Bases)) Directory.Delete(Bases, true);
            Directory.CreateDirectory(Bases);
            WriteSettings("");
        }

        // Every key written, so nothing a test before left in memory carries over.
        protected static void WriteSettings(string activeBase, string sort = "Name", string direction = "ASC") =>
            File.WriteAllText(SettingsFile, $"<Settings><ActiveBasePath>{activeBase}</ActiveBasePath><Sort>{sort}</Sort><SortASC_DESC>{direction}</SortASC_DESC>" +
                "<CountAutoImage>3</CountAutoImage><loadAllActors>false</loadAllActors><loadAllActors_count>0</loadAllActors_count><ListBD /></Settings>");

        // A new active base holding the films; words are comma-separated names, linked as the app links them.
        private protected static string MakeBase(string name, params Film[] films)
        {
            var path = Path.Combine(Bases, name + ".bm3");
            // The base file and its tables are created first; the inserts below write into them.
            Base.Create(path);
            using (var db = new SQLiteConnection(path))
            {
                foreach (var film in films)
                {
                    // The id read after Insert ties each word link to this film's row.
                    db.Insert(film.Movie);
                    Link<Countries, LinksCountries>(db, film.Movie.id, film.Countries, (l, id) => l.CountriesID = id);
                    Link<Genres, LinksGenres>(db, film.Movie.id, film.Genres, (l, id) => l.GenresID = id);
                    Link<Directed, LinksDirected>(db, film.Movie.id, film.Directors, (l, id) => l.DirectedID = id);
                    Link<Actors, LinksActors>(db, film.Movie.id, film.Actors, (l, id) => l.ActorsID = id);
                    Link<Tags, LinksTags>(db, film.Movie.id, film.Tags, (l, id) => l.TagsID = id);
                    Link<Located, LinksLocated>(db, film.Movie.id, film.Location, (l, id) => l.LocatedID = id);
                }
            }
            // Written only after the connection is closed, so the app opens a finished base.
            WriteSettings(path);
            return path;
        }

        /// <summary>
        /// Finds or adds each word in the table named after TWord, then adds one TLink row joining
        /// that word to the film.
        /// </summary>
        static void Link<TWord, TLink>(SQLiteConnection db, int filmId, string words, Action<TLink, int> setWord)
            where TWord : new() where TLink : new()
        {
            // Null or empty text links nothing.
            if (string.IsNullOrEmpty(words)) return;
            var table = typeof(TWord).Name;
            foreach (var word in words.Split(',').Select(w => w.Trim()))
            {
                // ExecuteScalar gives 0 when no row matches, which means the word is missing. A
                // name used by two films is therefore stored once and linked twice.
                var id = db.ExecuteScalar<int>($"SELECT id FROM {table} WHERE Name = ?", word);
                if (id == 0)
                {
                    db.Execute($"INSERT INTO {table} (Name) VALUES (?)", word);
                    id = db.ExecuteScalar<int>("SELECT last_insert_rowid()");
                }
                var link = new TLink();
                // Each link type is expected to carry a FilmID property. The word column differs
                // per type, so the caller sets it.
                typeof(TLink).GetProperty("FilmID").SetValue(link, filmId);
                setWord(link, id);
                db.Insert(link);
            }
        }

        // A one-colour picture of that size.
        protected static byte[] Picture(int width, int height, SKEncodedImageFormat format = SKEncodedImageFormat.Jpeg)
        {
            using (var bitmap = new SKBitmap(width, height))
            {
                // Filled with a single colour and encoded at quality 90; the default format is
                // JPEG.
                bitmap.Erase(SKColors.SteelBlue);
                return bitmap.Encode(format, 90).ToArray();
            }
        }

        protected void Start()
        {
            // Launched only once. Setting phone back to null lets a test start a fresh app on the
            // same storage.
            if (phone == null) phone = Phone.Launch<MainActivity>();
        }

        protected string Do(params string[] lines)
        {
            Start();
            var output = "";
            foreach (var line in lines) output += phone.Do(line);
            // Checked after all lines have run, so a crash in any of them fails the call.
            Assert.Null(phone.Crash);
            return output;
        }

        public void Dispose() => phone?.Dispose();
    }

    /// <summary>
    /// A film as the tests build it: the Movies row plus its word lists as comma-separated text.
    /// </summary>
    class Film
    {
        public Movies Movie;
        public string Countries, Genres, Directors, Actors, Tags, Location;

        // As the add form stores a film: "" for every text left empty, rating "0" when unrated.
        public Film(string name, string year, string altName = "")
        {
            Movie = new Movies();
            // Every string property is set to "" by reflection, so none is left null.
            foreach (var text in typeof(Movies).GetProperties().Where(p => p.PropertyType == typeof(string)))
                text.SetValue(Movie, "");
            Movie.Name = name;
            Movie.AltName = altName;
            Movie.Year = year;
            Movie.Rating = "0";
            Movie.DateAdd = DateTime.Now;
        }
    }
}
