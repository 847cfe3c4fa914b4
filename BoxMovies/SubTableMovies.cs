/*
 * Defines the lookup and link tables around Movies for sqlite-net. Each lookup type has an id that
 * SQLite assigns and a Name; Actors adds two flags and Tags adds a Color string. Each Links type
 * pairs a FilmID with one lookup id, so films and lookup entries form many-to-many associations.
 * Base.Create creates all these tables and seeds Countries, Genres and Located.
 */
using SQLite;

namespace BoxMovies
{ 
    class Actors
    {
        [PrimaryKey, AutoIncrement, Unique]
        public int id { get; set; }
        public string Name { get; set; }
        public bool Favorite { get; set; }
        public bool Unknown { get; set; }
    }

    class Countries
    {
        [PrimaryKey, AutoIncrement, Unique]
        public int id { get; set; }
        public string Name { get; set; }
    }

    class Directed
    {
        [PrimaryKey, AutoIncrement, Unique]
        public int id { get; set; }
        public string Name { get; set; }
    }

    class Genres
    {
        [PrimaryKey, AutoIncrement, Unique]
        public int id { get; set; }
        public string Name { get; set; }
    }

    class Tags
    {
        [PrimaryKey, AutoIncrement, Unique]
        public int id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
    }

    class LinksActors
    {
        /// <summary>
        /// No primary key is declared, so nothing in the schema stops the same pair from being
        /// stored twice.
        /// </summary>
        public int FilmID { get; set; }
        public int ActorsID { get; set; }
    }

    class LinksCountries
    {
        public int FilmID { get; set; }
        public int CountriesID { get; set; }
    }

    class LinksDirected
    {
        public int FilmID { get; set; }
        public int DirectedID { get; set; }
    }

    class LinksGenres
    {
        public int FilmID { get; set; }
        public int GenresID { get; set; }
    }

    class LinksTags
    {
        public int FilmID { get; set; }
        public int TagsID { get; set; }
    }

    class Located
    {
        [PrimaryKey, AutoIncrement, Unique]
        public int id { get; set; }
        public string Name { get; set; }
    }

    class LinksLocated
    {
        public int FilmID { get; set; }
        public int LocatedID { get; set; }
    }
}
