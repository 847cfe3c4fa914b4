/*
 * Drives the add and edit film form through the phone's text commands. Each test checks three
 * things: what the form shows, what it writes to the SQLite base, and what the list shows
 * afterwards. Each test builds a base with MakeBase and sends taps, typing and picks through Do,
 * whose returned text is the screen dump that the asserts search. It then opens the same file with
 * its own SQLiteConnection to read rows back. Words joins a word table to its link table to list
 * one film's names, Frames undoes the packing of stored images, and Top reads a live control from
 * the topmost modal page. Steps inside a test depend on order, since each starts from the screen
 * the previous one left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using BoxMovies.Views;
using SkiaSharp;
using SQLite;
using Xamarin.Forms;
using Xunit;

namespace BoxMovies.Tests
{
    public class AddEditTests : PhoneTest
    {
        // A one-colour picture written as a file the device's chooser can hand over.
        static string Picture(string name, int width, int height, SKEncodedImageFormat format)
        {
            // The file is written under Root so its path can be given to Do as the answer to the
            // device's file chooser.
            var path = Path.Combine(Root, name);
            File.WriteAllBytes(path, Picture(width, height, format));
            return path;
        }

        /// <summary>
        /// Reverses the app's image packing: the bytes are decompressed first, then deserialized as
        /// the key-to-image dictionary. The edit test builds the same bytes in the opposite order.
        /// </summary>
        static Dictionary<string, byte[]> Frames(byte[] stored)
        {
            using (var mem = new MemoryStream(stored.Decompress()))
                return (Dictionary<string, byte[]>)new BinaryFormatter().Deserialize(mem);
        }

        /// <summary>
        /// Table names come from the type names, so TWord and TLink must be a word table and its
        /// link table sharing the idColumn key. Results are sorted by name, so expected arrays are
        /// alphabetical, e.g. Атлантида before Россия.
        /// </summary>
        static List<string> Words<TWord, TLink>(SQLiteConnection db, int filmId, string idColumn) =>
            db.QueryScalars<string>($"SELECT w.Name FROM {typeof(TWord).Name} w JOIN {typeof(TLink).Name} l ON l.{idColumn} = w.id WHERE l.FilmID = ? ORDER BY w.Name", filmId);

        /// <summary>
        /// The control is fetched inside phone.Invoke so it is read on the app's thread. Last() is
        /// the topmost modal page, which after tapping a frame or the cover is the image viewer.
        /// </summary>
        T Top<T>(string name) where T : Element =>
            phone.Invoke(() => Application.Current.MainPage.Navigation.ModalStack.Last().FindByName<T>(name));

        [Fact]
        public void AddWritesEveryFieldTheWordsAndLinksAndPutsTheFilmInTheListInOrder()
        {
            // Two films are seeded so the new film, В фильм, must sort between them at row 1.
            var path = MakeBase("Фильмы", new Film("Б фильм", "2001"), new Film("Г фильм", "2003"));

            // Opening the form and saving it empty adds no row; the count stays at the two seeded
            // films.
            Do("tap \uf067", "tap btnAddSave");
            using (var db = new SQLiteConnection(path))
                Assert.Equal(2, db.Table<Movies>().Count());

            // Fills every field in one pass. Each "done" step finishes a word editor, so the dump
            // already holds the normalised text before saving.
            var form = Do("type enName В фильм", "type enAltName Third Film", "pick pickerYear 2019", "pick dpDate 01.02.2020",
                "tap RatingIcon", "slide slRating 7", "tap lbView", "tap lbFav",
                "type enRatingK 7.5", "type enUrlK https://www.kinopoisk.ru/film/7/", "type enRatingI 7.1", "type enUrlI https://www.imdb.com/title/tt7/",
                "type enDuration 125", "type enUrlTrailer https://www.kinopoisk.ru/film/7/video/", "type enPremWorld 1 мая 2019", "type enPremRu 3 мая 2019",
                "type enBudget $1 000", "type enSborWorld $2 000", "type enSborUsa $3 000", "type enSborRu ₽4 000",
                "pick pickerLocate HDD", "pick pickerResolution Full HD", "pick pickerQuality BDRip",
                "type enCountry россия,  атлантида ,,", "done enCountry", "type enGenry драма", "done enGenry", "type enDirected иван петров", "done enDirected",
                "type enActors анна, борис", "done enActors", "type enTags любимое", "done enTags", "type enDesc Описание", "show");
            // 125 typed minutes are shown as hours and minutes, 2 h 5 min.
            Assert.Contains("Label lbDuration \"02:05\"", form);
            // Country text is split on commas, spaces around names and blank pieces are dropped,
            // and each name gets a capital first letter: "россия,  атлантида ,," becomes "Россия,
            // Атлантида".
            Assert.Contains("Editor enCountry \"Россия, Атлантида\"", form);

            // A successful add shows the toast and resets the whole form for the next film,
            // including pickers and word editors.
            var added = Do("tap btnAddSave", "show");
            Assert.Contains("TOAST: Фильм успешно добавлен в базу.", added);
            Assert.Contains("Entry enName \"\"", added);
            Assert.Contains("Picker pickerLocate \"\"", added);
            Assert.Contains("Editor enActors \"\"", added);

            using (var db = new SQLiteConnection(path))
            {
                var film = db.Table<Movies>().Single(m => m.Name == "В фильм");
                // Only the date part of DateAdd is compared; the picker entry 01.02.2020 is day
                // first, giving 1 February.
                Assert.Equal(("Third Film", "2019", new DateTime(2020, 2, 1), "7", true, true), (film.AltName, film.Year, film.DateAdd.Date, film.Rating, film.Viewed, film.Favorites));
                // Both site links are kept together in LinksFilm as ['site':'address'] pairs, in
                // the order they were typed.
                Assert.Equal(("7.5", "7.1", "['kinopoisk.ru':'https://www.kinopoisk.ru/film/7/']['imdb.com':'https://www.imdb.com/title/tt7/']"), (film.Kinopoisk, film.IMDb, film.LinksFilm));
                // Duration is stored in milliseconds: 125 min × 60 000 = 7 500 000.
                Assert.Equal(("7500000", "https://www.kinopoisk.ru/film/7/video/", "1 мая 2019", "3 мая 2019"), (film.Duration, film.TrailerUrl, film.WorldPremiere, film.RusPremiere));
                Assert.Equal(("$1 000", "$2 000", "$3 000", "₽4 000", "Full HD", "BDRip", "Описание"), (film.Butget, film.FeesWorld, film.FeesUsa, film.FeesRus, film.Resolution, film.VideoQuality, film.Description));
                // No cover was chosen, so no thumbnail is stored.
                Assert.Null(film.CoverThumb);

                Assert.Equal(new[] { "Атлантида", "Россия" }, Words<Countries, LinksCountries>(db, film.id, "CountriesID"));
                // Each new name is inserted once in its word table, however many pieces or films
                // refer to it.
                Assert.Equal((1, 1), (db.Table<Countries>().Count(c => c.Name == "Россия"), db.Table<Countries>().Count(c => c.Name == "Атлантида")));
                Assert.Equal(new[] { "Драма" }, Words<Genres, LinksGenres>(db, film.id, "GenresID"));
                // Only the first letter of the whole entry is raised, so "иван петров" becomes
                // "Иван петров".
                Assert.Equal(new[] { "Иван петров" }, Words<Directed, LinksDirected>(db, film.id, "DirectedID"));
                Assert.Equal(new[] { "Анна", "Борис" }, Words<Actors, LinksActors>(db, film.id, "ActorsID"));
                Assert.Equal(new[] { "Любимое" }, Words<Tags, LinksTags>(db, film.id, "TagsID"));
                // The storage picker's choice is linked through the same word-and-link tables as
                // the typed lists.
                Assert.Equal(new[] { "HDD" }, Words<Located, LinksLocated>(db, film.id, "LocatedID"));
            }

            // Closing the form returns to the list, sorted by name, with the new film at row 1.
            // Its row carries alt name, year, resolution, quality and storage place.
            var list = Do("tap \uf00d", "show");
            Assert.Matches(@"#10\.0 Б фильм.*\n#10\.1 В фильм \| Third Film \| 2019 г\. / Full HD / BDRip / HDD.*\n#10\.2 Г фильм", list);
            Assert.Contains("Label lbCountFilms \"3\"", list);

            // A name already in the base asks first; "Нет" writes nothing, "Да" adds it all the same.
            Assert.Contains("ALERT \"Дубликат фильма\"", Do("tap \uf067", "type enName Б фильм", "tap btnAddSave"));
            // Answering "Нет" writes nothing and leaves the form as it was, so tapping btnAddSave
            // again asks once more.
            Assert.DoesNotContain("TOAST", Do("Нет"));
            Assert.Contains("TOAST: Фильм успешно добавлен в базу.", Do("tap btnAddSave", "Да"));
            // Only the "Да" answer wrote a row, so the base now holds two films with this name.
            using (var db = new SQLiteConnection(path))
                Assert.Equal(2, db.Table<Movies>().Count(m => m.Name == "Б фильм"));
        }

        [Fact]
        public void CoverAndFramesFromFilesShowThumbnailsOpenTheViewerAtThemClearAndAreStored()
        {
            var path = MakeBase("Фильмы");
            var cover = Picture("cover.jpg", 300, 600, SKEncodedImageFormat.Jpeg);
            var wide = Picture("wide.png", 640, 360, SKEncodedImageFormat.Png);
            var tall = Picture("tall.jpg", 200, 400, SKEncodedImageFormat.Jpeg);

            // Tapping the cover opens the device's chooser limited to images; the next answer to
            // Do is the chosen file's path.
            Assert.Contains("CHOOSE FILE (image/*)", Do("tap \uf067", "type enName Кадры", "tap Обложка"));
            // Each "Из файла" adds one frame, so two frames give the two-row cvFrames.
            var form = Do(cover, "tap Из файла", wide, "tap Из файла", tall, "show");
            Assert.Contains("Image imgCover (image)", form);
            // The element number of cvFrames depends on the layout, so it is read from the dump
            // instead of being fixed.
            var frames = System.Text.RegularExpressions.Regex.Match(form, @"#(\d+) CollectionView cvFrames \(2 rows\)").Groups[1].Value;
            Assert.NotEqual("", frames);

            // The viewer shows the cover and every frame and opens at the one tapped.
            Do($"tap #{frames}.1");
            // The viewer holds the cover first and then both frames, so tapping frame row 1 opens
            // it at position 2.
            Assert.Equal(3, phone.Invoke(() => ((System.Collections.IList)Top<CarouselView>("cvImages").ItemsSource).Count));
            Assert.Equal(2, phone.Invoke(() => Top<CarouselView>("cvImages").Position));
            Do("back", "tap imgCover");
            Assert.Equal(0, phone.Invoke(() => Top<CarouselView>("cvImages").Position));

            // Checking the select-all box and deleting removes every frame; the list leaves the
            // dump and the box is unchecked again.
            var cleared = Do("back", "toggle CheckAllFrame", "tap Удалить", "show");
            Assert.DoesNotContain("cvFrames", cleared);
            Assert.Contains("CheckBox CheckAllFrame unchecked", cleared);

            // One frame is added back before saving, so the stored dictionary is the cover plus
            // this single frame.
            Do("tap Из файла", tall, "tap btnAddSave");
            using (var db = new SQLiteConnection(path))
            {
                var film = db.Table<Movies>().Single();
                var stored = Frames(film.ImagesFilm);
                Assert.Equal(2, stored.Count);
                Assert.True(stored.ContainsKey("cover"));
                // The last entry is the tall picture, stored at its own 200-pixel width.
                Assert.Equal(200, SKBitmap.Decode(stored.Values.Last()).Width);
                // The thumbnail is the 300×600 cover scaled to 0.3 of its size: 90×180.
                using (var thumb = SKBitmap.Decode(film.CoverThumb))
                    Assert.Equal((90, 180), (thumb.Width, thumb.Height));
            }
        }

        [Fact]
        public void EditFromTheCardBringsBackEveryValueAndSaveRewritesTheRowTheLinksAndTheListRow()
        {
            // Images are packed as the app stores them: the dictionary is serialized, then
            // compressed.
            var frames = new Dictionary<string, byte[]>
            {
                ["cover"] = File.ReadAllBytes(Picture("c.jpg", 300, 450, SKEncodedImageFormat.Jpeg)),
                ["frame0"] = File.ReadAllBytes(Picture("f.png", 640, 360, SKEncodedImageFormat.Png)),
            };
            byte[] images;
            using (var mem = new MemoryStream())
            {
                new BinaryFormatter().Serialize(mem, frames);
                images = Byte.Compress(mem.ToArray());
            }
            // Every field of the row is set, so the form must bring each one back. FilePath and
            // DateFile have no form field and must survive the save unchanged.
            var north = new Film("Северный ветер", "2015", "North Wind") { Countries = "Россия", Genres = "Драма", Directors = "Иван Петров", Actors = "Анна, Борис", Tags = "Любимое", Location = "HDD" };
            var m = north.Movie;
            (m.DateAdd, m.Rating, m.Kinopoisk, m.IMDb, m.Duration, m.TrailerUrl, m.LinksFilm) = (new DateTime(2020, 2, 1, 10, 0, 0), "8", "7.5", "7.1", "7500000", "https://t/1", "['kinopoisk.ru':'https://www.kinopoisk.ru/film/7/']");
            (m.WorldPremiere, m.RusPremiere, m.Butget, m.FeesWorld, m.FeesUsa, m.FeesRus) = ("1 мая", "3 мая", "$1", "$2", "$3", "₽4");
            (m.Resolution, m.VideoQuality, m.Description, m.ImagesFilm) = ("Full HD", "BDRip", "Описание", images);
            (m.FilePath, m.DateFile) = ("/sdcard/Movies/north.mkv", new DateTime(2019, 5, 6));
            var path = MakeBase("Фильмы", north, new Film("Тихая гавань", "2008"));

            // Row 0 is this film, since Северный ветер sorts before Тихая гавань. The card's
            // toolbar item leads to Изменить, which opens the form in edit mode.
            var form = Do("tap #10.0", "tap \uf142", "tap Изменить", "show");
            // The stored 7 500 000 ms shows as 125 minutes and 02:05. The single frame besides the
            // cover gives one cvFrames row.
            foreach (var shown in new[] { "Label lbTitle \"Редактирование фильма\"", "Entry enName \"Северный ветер\"", "Entry enAltName \"North Wind\"", "Picker pickerYear \"2015\"",
                "DatePicker dpDate \"01.02.2020\"", "Label lbRating \"8\"", "Entry enRatingK \"7.5\"", "Entry enUrlK \"https://www.kinopoisk.ru/film/7/\"", "Entry enRatingI \"7.1\"",
                "Entry enDuration \"125\"", "Label lbDuration \"02:05\"", "Entry enUrlTrailer \"https://t/1\"", "Entry enPremWorld \"1 мая\"", "Entry enPremRu \"3 мая\"",
                "Entry enBudget \"$1\"", "Entry enSborWorld \"$2\"", "Entry enSborUsa \"$3\"", "Entry enSborRu \"₽4\"", "Picker pickerLocate \"HDD\"", "Picker pickerResolution \"Full HD\"",
                "Picker pickerQuality \"BDRip\"", "Editor enCountry \"Россия\"", "Editor enGenry \"Драма\"", "Editor enDirected \"Иван Петров\"", "Editor enActors \"Анна, Борис\"",
                "Editor enTags \"Любимое\"", "Editor enDesc \"Описание\"", "Image imgCover (image)", "CollectionView cvFrames (1 rows)", "Button btnAddSave \"Сохранить\"" })
                Assert.Contains(shown, form);

            // Genres grow from one to two and actors shrink from two to one, so saving must both
            // add and remove link rows.
            var saved = Do("type enName Южный ветер", "pick pickerLocate USB", "pick pickerQuality WEB-DL", "type enGenry драма, комедия", "done enGenry", "type enActors Анна", "tap btnAddSave", "show");
            Assert.Contains("TOAST: Изменения фильма успешно сохранены.", saved);
            // Saving an edit returns to the card, which already shows the new name.
            Assert.Contains("Label txtName \"Южный ветер\"", saved);

            using (var db = new SQLiteConnection(path))
            {
                // The row is looked up by the original id: the edit rewrites that row and does not
                // add another.
                var film = db.Table<Movies>().Single(f => f.id == m.id);
                Assert.Equal(("Южный ветер", "North Wind", "8", "WEB-DL", "7500000"), (film.Name, film.AltName, film.Rating, film.VideoQuality, film.Duration));
                Assert.Equal(("/sdcard/Movies/north.mkv", new DateTime(2019, 5, 6)), (film.FilePath, film.DateFile));
                // Images that were not touched come back under the same keys.
                Assert.Equal(frames.Keys, Frames(film.ImagesFilm).Keys);
                Assert.NotNull(film.CoverThumb);
                Assert.Equal(new[] { "Драма", "Комедия" }, Words<Genres, LinksGenres>(db, film.id, "GenresID"));
                Assert.Equal(new[] { "Анна" }, Words<Actors, LinksActors>(db, film.id, "ActorsID"));
                Assert.Equal(new[] { "Россия" }, Words<Countries, LinksCountries>(db, film.id, "CountriesID"));
                Assert.Equal(new[] { "USB" }, Words<Located, LinksLocated>(db, film.id, "LocatedID"));
            }
            // The list row is redrawn with the new name, quality and storage place.
            Assert.Matches(@"#10\.\d Южный ветер \| North Wind \| 2015 г\. / Full HD / WEB-DL / USB", Do("tap \uf00d", "show"));
        }

        [Fact]
        public void EditKeepsViewedAndFavouriteAndTheirFirstTapTurnsThemOff()
        {
            var seen = new Film("Северный ветер", "2015");
            (seen.Movie.Viewed, seen.Movie.Favorites) = (true, true);
            var path = MakeBase("Фильмы", seen);

            // Saving with no changes keeps both flags set, because the form loads them from the
            // row.
            Do("tap #10.0", "tap \uf142", "tap Изменить", "tap btnAddSave");
            using (var db = new SQLiteConnection(path))
                Assert.Equal((true, true), db.Table<Movies>().Select(f => (f.Viewed, f.Favorites)).Single());

            // A single tap of lbView turns Viewed off, while Favorites stays on.
            Do("tap Изменить", "tap lbView", "tap btnAddSave");
            using (var db = new SQLiteConnection(path))
                Assert.Equal((false, true), db.Table<Movies>().Select(f => (f.Viewed, f.Favorites)).Single());
        }
    }
}
