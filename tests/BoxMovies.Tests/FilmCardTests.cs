/*
 * Opens films from the list into their card and checks what the card shows and what its taps do.
 * Marks are written to the base and the list, delete cleans up links and unused people, edits show
 * up on the card, tapped lines filter the list, and addresses go out through Launcher. Films are
 * built with Stored so their text fields look as the form stores them, and Frames packs images in
 * the app's format before MakeBase writes them. Open finds a film's row in the dump and taps it,
 * Top reads a control on the app's thread, and Shown tells which named elements appear at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using BoxMovies.Views;
using SkiaSharp;
using SQLite;
using Xamarin.Forms;
using Xunit;

namespace BoxMovies.Tests
{
    // The film card (InfoFilmPage), opened from the list as a user opens it.
    public class FilmCardTests : PhoneTest
    {
        // A film row as AddEditPage stores it: every text field present, empty when not given.
        static Film Stored(string name, string year, Action<Movies> set = null)
        {
            var film = new Film(name, year);
            // Duration "0" and Rating "" are what an untouched form leaves, so the card must treat
            // both as absent. set runs afterwards and may overwrite them.
            film.Movie.Duration = "0";
            film.Movie.Rating = "";
            set?.Invoke(film.Movie);
            return film;
        }

        // Frames as the app stores them: a Dictionary<string, byte[]> of JPEGs, BinaryFormatter, then Byte.Compress.
        static byte[] Frames(params (string key, int width, int height)[] images)
        {
            // Each key gets a generated picture of the given size; if a key repeats, only the last
            // picture is kept.
            var frames = new Dictionary<string, byte[]>();
            foreach (var (key, width, height) in images)
                frames[key] = Picture(width, height);
            // The dictionary is serialized first and compressed second, and reading reverses this
            // order.
            using (var mem = new MemoryStream())
            {
                new BinaryFormatter().Serialize(mem, frames);
                return BoxMovies.Byte.Compress(mem.ToArray());
            }
        }

        // Taps the list row of the film and returns the card as shown.
        string Open(string name)
        {
            // The row address is the #element.row token in front of the name. The trailing space
            // stops a name from matching a longer name that begins with it.
            var row = Regex.Match(Do("show"), @"(#\d+\.\d+) " + Regex.Escape(name) + " ");
            Assert.True(row.Success, name + " is not in the list");
            return Do("tap " + row.Groups[1].Value, "show");
        }

        // Reads the top modal page on the app's main thread.
        T Top<T>(Func<Page, T> read) => phone.Invoke(() => read(Application.Current.MainPage.Navigation.ModalStack.Last()));

        /// <summary>
        /// A name counts as shown when it stands as a whole word in the dump, followed by a space
        /// or a line end. An empty result means none of the names appear.
        /// </summary>
        static string Shown(string card, params string[] names) =>
            string.Join(",", names.Where(n => card.Contains(" " + n + " ") || card.Contains(" " + n + "\n")));

        [Fact]
        public void CardShowsEveryStoredValueHidesEmptyRowsShowsFramesAndSeries()
        {
            // One film has every field filled and a second has none, so the second checks that
            // empty rows are hidden.
            var full = Stored("Северный ветер", "2015", m =>
            {
                m.AltName = "North Wind"; m.IMDb = "7.5"; m.Kinopoisk = "7.1"; m.Rating = "6"; m.Viewed = true;
                m.TrailerUrl = "https://video.example/north"; m.Description = "Ветер\u0097  дует   с севера.";
                m.Resolution = "Full HD"; m.VideoQuality = "BDRip"; m.WorldPremiere = "1 марта 2015"; m.RusPremiere = "5 марта 2015";
                m.Butget = "$10 000 000"; m.FeesWorld = "$20 000 000"; m.FeesUsa = "$9 000 000"; m.FeesRus = "$1 000 000";
                // The one series entry lasts 7 800 000 ms, i.e. 130 min. The card's duration "2 ч.
                // 10 мин." matches this, while the film's own Duration is "0".
                m.Series = MyLinq.sTwoValue("Пролог", "s1", "7800000");
                // Three pictures are stored including the cover; the card's frame list shows only
                // the other two.
                m.ImagesFilm = Frames(("cover", 200, 300), ("frame1", 400, 225), ("frame2", 300, 400));
            });
            full.Countries = "Россия, Франция"; full.Genres = "Драма"; full.Directors = "Иван Петров";
            full.Actors = "Анна Смирнова, Олег Ким"; full.Tags = "север"; full.Location = "HDD";
            MakeBase("Фильмы", full, Stored("Тихая гавань", "2008"));

            var card = Open("Северный ветер");
            Assert.Contains("PAGE InfoFilmPage", card);
            foreach (var line in new[] {
                "txtName \"Северный ветер\"", "txtAltName \"North Wind\"", "txtYear \"2015\"", "txtIMDb \"7.5\"", "txtKinopoisk \"7.1\"",
                "MyRating \"6\"", "LinkTrailer", "txtDescription \"Ветер дует с севера.\"",
                "txtPrem \"Мир 1 марта 2015 / РФ 5 марта 2015\"", "txtButget \"$10 000 000\"",
                "txtFees \"Мир $20 000 000 / США $9 000 000 / РФ $1 000 000\"",
                "txtCountry \"Россия, Франция\"", "txtGenry \"Драма\"", "txtDirected \"Иван Петров\"",
                "txtActors \"Анна Смирнова, Олег Ким\"", "txtTags \"север\"",
                " / HDD / Full HD / BDRip\"", "txtDuration \"2 ч. 10 мин.\"", "Список серий (всего 1):", "Пролог" })
                Assert.Contains(line, card);
            Assert.Matches("Image imgCover \\(image\\)", card);
            Assert.Matches(@"CollectionView cvImages \(2 rows\)", card);
            // MyView takes this colour when the film is marked as viewed.
            Assert.Equal(Color.FromHex("#7AAF2D"), Top(page => ((Label)page.FindByName("MyView")).TextColor));

            // The viewer holds the cover first, so frame row 1 opens at position 2 and tapping the
            // cover opens at 0.
            var frames = Regex.Match(card, @"#(\d+) CollectionView cvImages").Groups[1].Value;
            Assert.Contains("PAGE ShowFramePage", Do($"tap #{frames}.1", "show"));
            Assert.Equal(2, Top(page => ((CarouselView)page.FindByName("cvImages")).Position));
            Assert.Contains("PAGE InfoFilmPage", Do("tap #2.2", "show"));
            Do("tap imgCover");
            Assert.Equal(0, Top(page => ((CarouselView)page.FindByName("cvImages")).Position));
            Do("tap #2.0", "tap #1");
            // The bare film shows none of the optional rows or their labels, and it falls back to
            // the nocover picture.
            var empty = Open("Тихая гавань");
            Assert.Contains("txtName \"Тихая гавань\"", empty);
            Assert.Equal("", Shown(empty, "txtPrem", "txtButget", "txtFees", "txtCountry", "txtGenry", "txtDirected", "txtActors", "txtTags",
                "LinkTrailer", "MyRating", "cvImages", "slSeries", "\"Премьера:\"", "\"Страна:\""));
            Assert.Contains("Image imgCover \"nocover.png\"", empty);
        }

        [Fact]
        public void ViewedFavouriteAndRatingWriteTheBaseAndTheListRow()
        {
            var path = MakeBase("Фильмы", Stored("Северный ветер", "2015"));
            Open("Северный ветер");

            // Rating is set by tapping the icon and sliding; 7.6 is shown and stored rounded to 8.
            var card = Do("tap MyView", "tap MyFav", "tap RatingIcon", "slide slRating 7.6", "show");
            Assert.Contains("MyRating \"8\"", card);
            Assert.Equal(Color.FromHex("#C13D31"), Top(page => ((Label)page.FindByName("MyFav")).TextColor));
            using (var db = new SQLiteConnection(path))
            {
                var stored = db.Table<Movies>().Single();
                Assert.Equal((true, true, "8"), (stored.Viewed, stored.Favorites, stored.Rating));
            }
            // The list's in-memory rows in DetailPage.filteredFilms change as well; they are read
            // on the app's thread.
            Assert.Equal("True True 8", phone.Invoke(() => DetailPage.filteredFilms.Select(row => $"{row.View} {row.Fav} {row.Rating}").Single()));

            // After six seconds of waiting, the slider is no longer shown on the card.
            Assert.DoesNotContain("slRating", Do("wait 6", "show"));
        }

        [Fact]
        public void DeleteAsksThenRemovesTheFilmItsLinksAndOrphanPeople()
        {
            // North's people are partly its own and partly shared with south, so deleting north
            // must drop only the unshared ones.
            var north = Stored("Северный ветер", "2015");
            north.Countries = "Россия"; north.Genres = "Драма"; north.Tags = "север"; north.Location = "HDD";
            north.Directors = "Иван Петров, Общий Режиссёр"; north.Actors = "Анна Смирнова, Общий Актёр";
            var south = Stored("Южный ветер", "2016");
            south.Directors = "Общий Режиссёр"; south.Actors = "Общий Актёр";
            var path = MakeBase("Фильмы", north, south, Stored("Тихая гавань", "2008"));

            Open("Северный ветер");
            // Delete asks first, and "Отмена" leaves the card open.
            Assert.Contains("ALERT \"Удаление фильма\"", Do("tap #3", "tap Удалить"));
            Assert.Contains("PAGE InfoFilmPage", Do("Отмена", "show"));
            var list = Do("tap Удалить", "Удалить", "show");
            Assert.Contains("lbCountFilms \"2\"", list);
            Assert.DoesNotContain("Северный ветер", list);

            using (var db = new SQLiteConnection(path))
            {
                Assert.Equal(2, db.Table<Movies>().Count());
                // No link row of any kind still points at the deleted film's id.
                foreach (var links in new[] { "LinksCountries", "LinksGenres", "LinksDirected", "LinksActors", "LinksTags", "LinksLocated" })
                    Assert.Equal(0, db.ExecuteScalar<int>($"SELECT count(*) FROM {links} WHERE FilmID = ?", north.Movie.id));
                // Only the shared people remain, because Анна Смирнова and Иван Петров had no
                // other film.
                Assert.Equal("Общий Актёр", string.Join(",", db.Table<Actors>().Select(a => a.Name)));
                Assert.Equal("Общий Режиссёр", string.Join(",", db.Table<Directed>().Select(d => d.Name)));
            }

            // The second film's people are orphans now; the first film's links must not keep them.
            Open("Южный ветер");
            // Deleting south removes the last links to the shared people, so both tables end up
            // empty.
            Do("tap #3", "tap Удалить", "Удалить");
            using (var db = new SQLiteConnection(path))
                Assert.Equal((0, 0), (db.Table<Actors>().Count(), db.Table<Directed>().Count()));
        }

        [Fact]
        public void EditOpensTheFormAndTheCardShowsTheSavedValues()
        {
            var north = Stored("Северный ветер", "2015", m => m.Butget = "$10 000 000");
            north.Tags = "север";
            MakeBase("Фильмы", north);
            Open("Северный ветер");

            Assert.Contains("Entry enName \"Северный ветер\"", Do("tap #3", "tap Изменить", "show"));
            // Clears the budget, sets world fees and replaces the tag; saving returns to the card.
            var card = Do("type enName Южный ветер", "type enBudget ", "type enSborWorld $5 000 000", "type enTags юг", "tap btnAddSave", "show");
            Assert.Contains("PAGE InfoFilmPage", card);
            Assert.Contains("txtName \"Южный ветер\"", card);
            // Fees list only the parts that have values, here the world figure alone.
            Assert.Contains("txtFees \"Мир $5 000 000\"", card);
            Assert.Contains("txtTags \"юг\"", card);
            // With the budget emptied, its row is hidden.
            Assert.Equal("txtFees", Shown(card, "txtButget", "txtFees"));
        }

        [Fact]
        public void TappedLinesOfferAnActionSheetAndAChoiceFiltersTheList()
        {
            var north = Stored("Северный ветер", "2015", m => { m.Resolution = "Full HD"; m.VideoQuality = "BDRip"; });
            north.Countries = "Россия, Франция"; north.Genres = "Драма"; north.Directors = "Иван Петров";
            north.Actors = "Анна Смирнова, Олег Ким"; north.Tags = "север"; north.Location = "HDD";
            var south = Stored("Южный ветер", "2016");
            south.Countries = "Франция"; south.Genres = "Комедия"; south.Directors = "Пётр Иванов"; south.Actors = "Олег Ким"; south.Tags = "юг";
            MakeBase("Фильмы", north, south, Stored("Тихая гавань", "2015"));

            // Each line's choice filters the list to the films sharing that value; the year line,
            // for example, keeps both 2015 films.
            foreach (var (line, choice, rows) in new[] {
                ("txtCountry", "Франция", "Северный ветер,Южный ветер"), ("txtGenry", "Драма", "Северный ветер"),
                ("txtDirected", "Иван Петров", "Северный ветер"), ("txtActors", "Олег Ким", "Северный ветер,Южный ветер"),
                ("txtTags", "север", "Северный ветер"), ("txtYear", "2015", "Северный ветер,Тихая гавань") })
            {
                Open("Северный ветер");
                Assert.Contains("ACTIONS", Do("tap " + line));
                var list = Do(choice, "show");
                Assert.Contains("PAGE DetailPage", list);
                Assert.Equal(rows, string.Join(",", Regex.Matches(list, @"#\d+\.\d+ (.+?) \|").Select(m => m.Groups[1].Value)));
                // The filter is reset and the list closed before the next round opens the card
                // again.
                Do("tap \uf0b0", "tap Сбросить", "tap \uf00d");
            }

            Open("Северный ветер");
            // Cancelling the action sheet stays on the card.
            Assert.Contains("PAGE InfoFilmPage", Do("tap txtTags", "Отмена", "show"));
        }

        [Fact]
        public void TrailerAndSiteLinksGoOutAsOpenLines()
        {
            MakeBase("Фильмы", Stored("Северный ветер", "2015", m =>
            {
                m.TrailerUrl = "https://video.example/north";
                m.LinksFilm = MyLinq.sOneValue("kinopoisk.ru", "https://www.kinopoisk.ru/film/326/") + MyLinq.sOneValue("imdb.com", "https://www.imdb.com/title/tt0133093/");
            }), Stored("Тихая гавань", "2008"));

            Open("Северный ветер");
            // The trailer and the first site link open as stored, while the second site's address
            // is opened on its m. host.
            Assert.Equal("OPEN: https://video.example/north\nOPEN: https://www.kinopoisk.ru/film/326/\nOPEN: https://m.imdb.com/title/tt0133093/\n",
                Do("tap LinkTrailer", "tap txtKinopoisk", "tap txtIMDb"));

            Do("tap #1");
            Open("Тихая гавань");
            // The name goes into the query escaped, as a name holding '&' or '#' would otherwise cut it.
            var query = Uri.EscapeDataString("Тихая гавань");
            // With no stored site links, both lines open a search for the film's name.
            Assert.Equal($"OPEN: https://www.kinopoisk.ru/index.php?kp_query={query}\nOPEN: https://m.imdb.com/find?q={query}\n",
                Do("tap txtKinopoisk", "tap txtIMDb"));
        }
    }
}
