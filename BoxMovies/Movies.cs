/*
 * Maps one row of the Movies table for sqlite-net, and Base.Create builds and indexes the table
 * from these properties. Year, Duration, Rating and most other fields are plain text, the two
 * dates are DateTime, and CoverThumb and ImagesFilm are stored as blobs.
 */
using SQLite;
using System;

namespace BoxMovies
{ 
    class Movies
    {
        /// <summary>
        /// SQLite assigns id on insert, so a new object keeps it at 0 until it is inserted.
        /// </summary>
        [PrimaryKey, AutoIncrement, Unique]
        public int id { get; set; }
        public string Name { get; set; }
        public string AltName { get; set; }
        public string Year { get; set; }
        public DateTime DateAdd { get; set; }
        public DateTime DateFile { get; set; }
        public string Duration { get; set; }
        public string FilePath { get; set; }
        public string LinksFilm { get; set; }
        public string Description { get; set; }
        public string MediaInfo { get; set; }
        public string Series { get; set; }
        public string IMDb { get; set; }
        public string Kinopoisk { get; set; }
        public bool Favorites { get; set; }
        public bool Viewed { get; set; }
        public string Rating { get; set; }
        public string Notes { get; set; }
        public string Resolution { get; set; }
        public string Source { get; set; }
        public string VideoQuality { get; set; }
        public string TrailerUrl { get; set; }
        public string WorldPremiere { get; set; }
        public string RusPremiere { get; set; }
        public string Butget { get; set; }
        public string FeesWorld { get; set; }
        public string FeesUsa { get; set; }
        public string FeesRus { get; set; }
        public byte[] CoverThumb { get; set; }
        public byte[] ImagesFilm { get; set; }
    }
}
