/*
 * Drives the film list through scripted touches and checks what it prints. It covers the rows and
 * their info line, title search, the eight picker filters, the tag, director and actor word
 * filters, the rating filter, sorting, and opening a card or the add form. Each test seeds a base
 * with MakeThree or MakeBase before its first touch, because the app only starts on the first Do.
 * Expect adds a show to the touches, cuts the printout at the last page, and compares the row
 * names and the found-count label. Filters set in one Expect stay active into the next, so many
 * expectations rely on the ones before them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BoxMovies.Views;
using SkiaSharp;
using Xamarin.Forms;
using Xunit;

namespace BoxMovies.Tests
{
    public class FilmListTests : PhoneTest
    {
        /// <summary>
        /// Builds a film through the Film constructor, then overwrites the fields the list shows
        /// and filters on. Rating stays "0" unless one is given, and the rating filter treats "0"
        /// as unrated.
        /// </summary>
        static Film Make(string name, string year, string alt = "", string resolution = "", string quality = "", string rating = "0", bool viewed = false, bool fav = false)
        {
            var film = new Film(name, year, alt);
            film.Movie.Resolution = resolution;
            film.Movie.VideoQuality = quality;
            film.Movie.Rating = rating;
            film.Movie.Viewed = viewed;
            film.Movie.Favorites = fav;
            return film;
        }

        // White City (A), North Wind (B), Тихая гавань (C, nothing but a year).
        void MakeThree(byte[] cover = null)
        {
            // Words overlap so each filter splits the three films differently: A and B share a
            // director and a country, A and C share a genre and a tag, and B and C share an actor.
            var a = Make("Белый город", "2020", "White City", "HD", "DVDRip", "3");
            a.Movie.CoverThumb = cover;
            a.Location = "DVD"; a.Countries = "Германия"; a.Genres = "Драма, Комедия"; a.Directors = "Иван Петров"; a.Actors = "Мария Белова"; a.Tags = "Море, Дом";
            var b = Make("Северный ветер", "2015", "North Wind", "Full HD", "BDRip", "7", true, true);
            b.Location = "HDD"; b.Countries = "Россия, Германия"; b.Genres = "Драма"; b.Directors = "Иван Петров"; b.Actors = "Анна Смирнова, Олег Иванов"; b.Tags = "Море";
            // C keeps every other text empty, so it is the one film with no location, resolution,
            // quality or cover.
            var c = Make("Тихая гавань", "2008");
            c.Countries = "США"; c.Genres = "Комедия"; c.Directors = "Пётр Сидоров"; c.Actors = "Олег Иванов"; c.Tags = "Дом";
            MakeBase("Фильмы", a, b, c);
        }

        /// <summary>
        /// Listed in the row order of the default sort, Name ascending.
        /// </summary>
        const string A = "Белый город", B = "Северный ветер", C = "Тихая гавань";

        // The first text of each row of the list the last `show` printed.
        static string[] Names(string shown) =>
            Regex.Matches(shown.Substring(shown.LastIndexOf("PAGE ")), @"^#\d+\.\d+ (.+?)(?: \||\s*$)", RegexOptions.Multiline)
                .Select(m => m.Groups[1].Value).ToArray();

        // Runs the touches (";"-separated), then checks the rows shown and the found-count (null: hidden).
        string Expect(string touches, string found, params string[] names)
        {
            // Runs every touch in turn and joins all their output. Only the part after the last
            // PAGE header, which is the final show, is compared.
            var shown = Do(touches.Split(';').Append("show").ToArray());
            var page = shown.Substring(shown.LastIndexOf("PAGE "));
            Assert.Equal(names, Names(shown));
            // When found is null both sides are null, so the count is only read when the search
            // label is expected on screen.
            Assert.Equal(found, found == null ? null : Regex.Match(page, "lbCountSearchFilms \"(\\d+)\"").Groups[1].Value);
            // Requires labelSW exactly when a count is expected, so passing null for found also
            // asserts that the label is hidden.
            Assert.Equal(found != null, page.Contains("labelSW"));
            return page;
        }

        [Fact]
        public void ListShowsEveryFilmWithItsInfoLineAndTheCount()
        {
            // A 45 by 63 JPEG becomes A's cover thumbnail, so its bytes can later be compared with
            // what the list serves.
            var jpeg = Picture(45, 63);
            MakeThree(jpeg);
            var list = Do("show");
            Assert.Contains("Label lbCountFilms \"3\"", list);
            // After the names, the info line joins year, resolution, quality and location with
            // slashes.
            Assert.Contains(" Белый город | White City | 2020 г. / HD / DVDRip / DVD", list);
            Assert.Contains(" Северный ветер | North Wind | 2015 г. / Full HD / BDRip / HDD", list);
            // C has no alternative name and no other fields, so its row ends right after the year
            // with no separator.
            Assert.Matches(@"#\d+\.2 Тихая гавань \| 2008 г\.\s*\n", list);
            Assert.DoesNotContain("labelSW", list);
            // A film without a cover gets the nocover.png file source; the value is read on the UI
            // thread through Invoke.
            Assert.Equal("nocover.png", phone.Invoke(() => (DetailPage.films.First(f => f.Name == C).Cover as FileImageSource)?.File));
            var cover = phone.Invoke(() => DetailPage.films.First(f => f.Name == A).Cover as StreamImageSource);
            Assert.NotNull(cover);
            using (var stream = new MemoryStream())
            {
                // Reading the stream back must give the stored bytes unchanged; default passes an
                // empty cancellation token.
                cover.Stream(default).Result.CopyTo(stream);
                Assert.Equal(jpeg, stream.ToArray());
            }
        }

        [Fact]
        public void SearchByTitleMatchesNameOrAltNameInAnyCaseAndClears()
        {
            MakeThree();
            // North Wind is matched through its alternative name in lower case. The Russian names
            // are then matched in upper and mixed case, and each typed text replaces the last.
            Expect("tap \\uf002;type entrySearch north", "1", B);
            Expect("type entrySearch ТИХАЯ", "1", C);
            Expect("type entrySearch Город", "1", A);
            // Clearing empties the entry and hides the count again.
            Assert.Contains("Entry entrySearch \"\"", Expect("tap btnClearSearch", null, A, B, C));
        }

        [Fact]
        public void PickerFiltersAloneAndTogetherFirstItemClearsResetClearsAll()
        {
            MakeThree();
            // This first tap opens the controls used by every pick below.
            Do("tap \\uf0b0");
            Expect("pick pickerYear 2015", "1", B);
            // Picking the "any year" item clears both the filter and the picker's title.
            Assert.Contains("Picker pickerYear \"\" title", Expect("pick pickerYear Любой год", null, A, B, C));
            Expect("pick pickerShow Просмотренные", "1", B);
            Expect("pick pickerShow Не просмотренные", "2", A, C);
            // #0 picks the first item, which lifts the previous filter before the next one is set,
            // so each check starts from all three films.
            Expect("pick pickerShow #0;pick pickerFav Избранные", "1", B);
            Expect("pick pickerFav Не избранные", "2", A, C);
            Expect("pick pickerFav #0;pick pickerLocate HDD", "1", B);
            // Only C has no location, so it alone matches the no-location item.
            Expect("pick pickerLocate Без расположения", "1", C);
            Expect("pick pickerLocate #0;pick pickerResolution HD", "1", A);
            Expect("pick pickerResolution Нестандартное разрешение", "1", C);
            Expect("pick pickerResolution #0;pick pickerQuality BDRip", "1", B);
            Expect("pick pickerQuality Неопределенно", "1", C);
            // Германия matches both A and B, because B lists it second of its two countries.
            Expect("pick pickerQuality #0;pick pickerCountry Германия", "2", A, B);
            // The country filter is still set, so Комедия narrows A and B down to A.
            Expect("pick pickerGenres Комедия", "1", A);
            // Clearing the country leaves the genre filter, so both comedies, A and C, show.
            Expect("pick pickerCountry #0", "2", A, C);
            // Комедия is still active; together with year 2008, not viewed and not favourite, only
            // C passes.
            Expect("pick pickerYear 2008;pick pickerShow Не просмотренные;pick pickerFav Не избранные", "1", C);
            var reset = Expect("tap Сбросить", null, A, B, C);
            // Reset clears all eight pickers: year, show, favourites, location, resolution,
            // quality, country and genres.
            Assert.Equal(8, Regex.Matches(reset, "Picker picker\\w+ \"\" title").Count);
        }

        [Fact]
        public void WordAndRatingFiltersAloneAndTogetherResetClearsAll()
        {
            MakeThree();
            Do("tap \\uf0b0");
            // Typed text goes through the overlay entry: tags by prefix, directors and actors anywhere in the name.
            Expect("tap entrySearchTag;type eFilter мо;unfocus eFilter", "2", A, B);
            // The tag filter stays on, and петров appears inside the director name that A and B
            // share.
            Expect("tap entrySearchDirector;type eFilter петров;unfocus eFilter", "2", A, B);
            // Filters stack: C also has an actor containing олег, but the tag and director filters
            // already exclude it, leaving only B.
            Expect("tap entrySearchActor;type eFilter олег;unfocus eFilter", "1", B);
            // Replacing the tag with ре finds nothing. Море holds ре only in the middle, and tags
            // match by prefix.
            Expect("tap entrySearchTag;type eFilter ре;unfocus eFilter", "0");
            Assert.Contains("Entry entrySearchActor \"\"", Expect("tap Сбросить", null, A, B, C));

            // The rating slider rounds; 0 is "unrated"; switching off lifts the filter wherever the slider rests.
            Expect("toggle swRating", "1", C);
            Assert.Contains("Label labelRating \"7\"", Expect("slide slRating 7", "1", B));
            // 3.4 rounds to 3, which is A's rating; the next step's 0.3 rounds to 0, which is the
            // unrated C.
            Expect("slide slRating 3.4", "1", A);
            Expect("slide slRating 0.3", "1", C);
            // Switching off shows ВСЕ and all films, even though the slider still rests at 0.3.
            Assert.Contains("Label labelRating \"ВСЕ\"", Expect("toggle swRating", null, A, B, C));
            Expect("toggle swRating;slide slRating 7;pick pickerYear 2015", "1", B);
            // Rating 7 with year 2020 matches nobody, because A is from 2020 but rated 3.
            Expect("pick pickerYear 2020", "0");
            // Reset also switches the rating filter off.
            Assert.Contains("Switch swRating off", Expect("tap Сбросить", null, A, B, C));
        }

        [Fact]
        public void SortByEachKeyInBothDirections()
        {
            // Four films whose order differs under every key, so each tap yields a distinct
            // permutation.
            var names = new[] { "Альфа", "Бета", "Вега", "Гамма" };
            var alts = new[] { "Berry", "Apple", "Date", "Cherry" };
            var years = new[] { "2000", "2020", "1990", "2010" };
            var added = new[] { 1, 3, 2, 4 };
            var imdb = new[] { "6.0", "7.0", "8.0", "5.0" };
            var kinopoisk = new[] { "8.5", "5.5", "6.5", "7.5" };
            MakeBase("Сорт", Enumerable.Range(0, 4).Select(i =>
            {
                var film = Make(names[i], years[i], alts[i]);
                // The months give the films the date-added order 1, 3, 2, 4.
                film.Movie.DateAdd = new DateTime(2020, added[i], 1);
                film.Movie.IMDb = imdb[i];
                film.Movie.Kinopoisk = kinopoisk[i];
                return film;
            }).ToArray());

            // Default settings sort by Name ascending, so the list starts in array order.
            Assert.Equal(names, Names(Do("show")));
            // Each tap on the sort page: a key keeps the direction, the direction's text flips it.
            foreach (var (touch, order) in new[] {
                ("По возрастанию", "4321"), ("Ориг. названию", "3412"), ("По убыванию", "2143"),
                ("Году выхода", "3142"), ("По возрастанию", "2413"), ("Дате добавления", "4231"), ("По убыванию", "1324"),
                ("Рейтингу IMDb", "4123"), ("По возрастанию", "3214"), ("Рейтингу КиноПоиск", "1432"), ("По убыванию", "2341") })
            {
                // order holds 1-based positions in names, and n - '1' turns each digit char into
                // an index. Example: the first tap flips Name to descending, giving 4321. Ориг.
                // названию then keeps descending and sorts Date, Cherry, Berry, Apple, which is
                // 3412.
                Assert.Equal(order.Select(n => names[n - '1']), Names(Do("tap \\uf160", "tap " + touch, "show")));
            }
        }

        [Fact]
        public void TappingARowOpensItsCardAndTheAddIconOpensTheAddFormOrWithoutABaseTheToast()
        {
            var jpeg = Picture(45, 63);
            MakeThree(jpeg);
            var list = Do("show");
            // Row .1 of the film list node is the second row, which is B under the name sort.
            var row = "#" + Regex.Match(list, @"#(\d+) ListView listView_films").Groups[1].Value + ".1";
            var card = Do("tap " + row, "show");
            Assert.Contains("PAGE InfoFilmPage", card);
            Assert.Contains("Label txtName \"Северный ветер\"", card);

            // The card is closed first; with a base active, the add icon then opens the add form.
            var add = Do("tap \\uf00d", "tap \\uf067", "show");
            Assert.Contains("PAGE AddEditPage", add);
            Assert.Contains("Label lbTitle \"Добавление фильма\"", add);

            // A new phone without a base: the add icon only tells what to do.
            phone.Dispose();
            // Clearing the field makes the next Do launch a new app, which reads the settings
            // written below with no active base.
            phone = null;
            WriteSettings("");
            var none = Do("tap \\uf067", "show");
            Assert.Contains("TOAST: Что бы добавить фильм, вы должны создать или подключить базу фильмов.", none);
            Assert.Contains("PAGE DetailPage", none);
            // The toast replaces navigation: the list page stays and the add form is never pushed.
            Assert.DoesNotContain("AddEditPage", none);
        }
    }
}
