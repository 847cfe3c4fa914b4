/*
 * Builds a fresh SQLite catalogue database at the given path with sqlite-net. Any existing file is
 * replaced, and each table is created from its mapped class. Movies gets one composite index, and
 * the Countries, Genres and Located lookup tables are filled from fixed name lists. Each seeded
 * list follows the same steps: array, then a list of entities, then one batch insert. The braces
 * after those CreateTable calls only scope the locals, so arrayLine can be reused.
 */
using SQLite;
using System.Collections.Generic;
using System.IO;

namespace BoxMovies
{
    class Base
    {
        /// <summary>
        /// Returns true once every table exists and the seed rows are in; any I/O or SQLite error
        /// is not caught and reaches the caller instead of a false result.
        /// </summary>
        public static bool Create(string path)
        {
            // Deleting first guarantees an empty database, which the plain CREATE INDEX below
            // relies on: without IF NOT EXISTS it would fail if Movies_idx were already present.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            using (SQLiteConnection db = new SQLiteConnection(path))
            {
                db.Execute("PRAGMA synchronous = NORMAL");
                db.CreateTable<Movies>();
                // One composite index over every Movies column except id and ImagesFilm, in the
                // listed order; the order matters, since SQLite gains most from it when a query
                // filters on a leading prefix such as Name, or Name and AltName.
                db.Execute(@"CREATE INDEX Movies_idx ON Movies(Name, AltName, Year, DateAdd, DateFile, Duration, FilePath, LinksFilm, Description, MediaInfo, Series, IMDb, Kinopoisk, Favorites, Viewed, Rating, Notes, Resolution, Source, VideoQuality, TrailerUrl, WorldPremiere, RusPremiere, Butget, FeesWorld, FeesUsa, FeesRus, CoverThumb);");
                db.CreateTable<Actors>();

                db.CreateTable<Countries>();
                {
                    var countries = new List<Countries>();
                    string[] arrayLine = new string[]{
                        "США",
                        "ЮАР",
                        "Великобритания",
                        "Германия",
                        "Чехия",
                        "Багамы",
                        "Франция",
                        "Германия (ФРГ)",
                        "Австралия",
                        "Нидерланды",
                        "Италия",
                        "Россия",
                        "Дания",
                        "Швеция",
                        "Финляндия",
                        "Норвегия",
                        "Гонконг",
                        "Китай",
                        "Беларусь",
                        "Тайвань",
                        "Новая Зеландия",
                        "Ирландия",
                        "СССР",
                        "Япония",
                        "Швейцария",
                        "Канада",
                        "Югославия",
                        "Испания",
                        "Исландия",
                        "Бельгия",
                        "Босния-Герцеговина",
                        "Хорватия",
                        "Люксембург",
                        "Корея Южная",
                        "Мексика",
                        "Австрия",
                        "ОАЭ",
                        "Индия",
                        "Венгрия",
                        "Польша",
                        "Таиланд",
                        "Мальта",
                        "Намибия",
                        "Аруба",
                        "Перу",
                        "Румыния",
                        "Словения",
                        "Сингапур",
                        "Индонезия",
                        "Малайзия",
                        "Бразилия",
                        "Остров Мэн",
                        "Португалия",
                        "Лихтенштейн",
                        "Болгария",
                        "Марокко",
                        "Украина",
                        "Греция",
                        "Филиппины"
                    };
                    foreach (var name in arrayLine)
                    {
                        countries.Add(new Countries
                        {
                            Name = name
                        });
                    }
                    // All rows go in within one transaction, so the batch commits once and a
                    // failure rolls all of it back; on this fresh table AutoIncrement numbers them
                    // from 1 in array order, so the first country listed gets id 1.
                    db.InsertAll(countries, runInTransaction: true);
                }

                db.CreateTable<Directed>();

                db.CreateTable<Genres>();
                {
                    var genres = new List<Genres>();
                    string[] arrayLine = new string[]{
                        "Вестерн",
                        "Детектив",
                        "Документальный",
                        "Драма",
                        "Классика",
                        "Комедия",
                        "Молодежный",
                        "Музыкальный",
                        "Мультфильм",
                        "Фантастика",
                        "Приключения",
                        "Романтика",
                        "Триллер",
                        "Ужасы",
                        "Экшен",
                        "Фэнтези",
                        "Криминал",
                        "Семейный",
                        "Боевик",
                        "Мелодрама",
                        "Военный",
                        "История",
                        "Биография",
                        "Спорт",
                        "Мюзикл",
                        "Аниме",
                        "Музыка"
                    };
                    foreach (var name in arrayLine)
                    {
                        genres.Add(new Genres
                        {
                            Name = name
                        });
                    }
                    // Same batch insert as for countries; the genres get ids 1 to 27 in the order
                    // of the array above.
                    db.InsertAll(genres, runInTransaction: true);
                }

                db.CreateTable<Tags>();
                // The Links tables start empty; each row pairs a FilmID with one lookup-table id.
                db.CreateTable<LinksActors>();
                db.CreateTable<LinksCountries>();
                db.CreateTable<LinksDirected>();
                db.CreateTable<LinksGenres>();
                db.CreateTable<LinksTags>();
                db.CreateTable<Located>();
                {
                    var locations = new List<Located>();
                    // Four rows, which get ids 1 to 4 in this order.
                    string[] arrayLine = new string[]{
                        "HDD",
                        "USB",
                        "DVD",
                        "Blu-ray Disc"
                    };
                    foreach (var name in arrayLine)
                    {
                        locations.Add(new Located
                        {
                            Name = name
                        });
                    }
                    db.InsertAll(locations, runInTransaction: true);
                }
                db.CreateTable<LinksLocated>();
                return true;
            }
        }
    }

    /// <summary>
    /// Mapped row type built like the lookup classes: SQLite assigns id on insert, and the other
    /// members are text fields, one flag and two byte arrays.
    /// </summary>
    class BaseActors
    {
        [PrimaryKey, AutoIncrement, Unique]
        public int id { get; set; }
        public string Name { get; set; }
        public string AltName { get; set; }
        public string DateOfBirth { get; set; }
        public string Biography { get; set; }
        public string Award { get; set; }
        public string Filmography { get; set; }
        public bool Fav { get; set; }
        public byte[] PhotoThumb { get; set; }
        public byte[] Photos { get; set; }
    }
}
