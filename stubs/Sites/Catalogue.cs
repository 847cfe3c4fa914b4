// Stand-in for the film sites' data: the films stubs/Sites renders its pages from (catalogue.json).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BoxMovies.Sites
{
    public sealed class Film
    {
        public int Kinopoisk { get; set; }
        public string Imdb { get; set; }
        public int Kinonews { get; set; }
        public int Kinorium { get; set; }
        public string Name { get; set; }
        public string NameEn { get; set; }
        public int Year { get; set; }
        public int DurationMin { get; set; }
        public List<string> Countries { get; set; }
        public List<string> CountriesEn { get; set; }
        public List<string> Genres { get; set; }
        public List<string> GenresEn { get; set; }
        public List<string> Directors { get; set; }
        public List<string> DirectorsEn { get; set; }
        public List<string> Actors { get; set; }
        public List<string> ActorsEn { get; set; }
        public List<string> Description { get; set; }
        public List<string> DescriptionEn { get; set; }
        public string RatingImdb { get; set; }
        public string RatingKp { get; set; }
        public long Budget { get; set; }
        public long GrossWorld { get; set; }
        public long GrossUsa { get; set; }
        public long GrossRu { get; set; }
        public long GrossRuRub { get; set; }
        public string PremiereWorld { get; set; }
        public string PremiereUsa { get; set; }
        public string PremiereRu { get; set; }
        public string Trailer { get; set; }
        public int Frames { get; set; }
        public int Posters { get; set; }
    }

    public sealed class Catalogue
    {
        public List<Film> Films { get; set; } = new List<Film>();

        public static Catalogue Load(string path)
        {
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(path), opts);
        }

        /// <summary>Films whose Russian or English name contains the query (case-insensitive); all for an empty query.</summary>
        public List<Film> Search(string query)
        {
            var q = (query ?? "").Trim();
            if (q.Length == 0) return Films.ToList();
            return Films.Where(f => Has(f.Name, q) || Has(f.NameEn, q)).ToList();
        }

        static bool Has(string s, string q) =>
            CultureInfo.InvariantCulture.CompareInfo.IndexOf(s.Replace('ё', 'е'), q.Replace('ё', 'е'), CompareOptions.IgnoreCase) >= 0;
    }

    /// <summary>How the sites write dates and money.</summary>
    public static class Fmt
    {
        static readonly string[] monthsRu = { "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря" };

        static DateTime D(string iso) => DateTime.ParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        public static string DateRu(string iso) { var d = D(iso); return d.Day + " " + monthsRu[d.Month - 1] + " " + d.Year; }
        public static string DateEn(string iso) => D(iso).ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
        // "15 000 000" (kinopoisk, kinonews, kinorium) and "15,000,000" (imdb).
        public static string Spaced(long n) => n.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ');
        public static string Commas(long n) => n.ToString("#,0", CultureInfo.InvariantCulture);
        public static string Rating1(string r) => double.Parse(r, CultureInfo.InvariantCulture).ToString("0.0", CultureInfo.InvariantCulture);
        public static string Rating2(string r) => double.Parse(r, CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture);
    }
}
