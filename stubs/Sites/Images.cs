// Stand-in for the film sites' image servers: blank JPEGs of the asked-for proportions, made on request.
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace BoxMovies.Sites
{
    public static class Images
    {
        static readonly ConcurrentDictionary<string, byte[]> cache = new ConcurrentDictionary<string, byte[]>();

        /// <summary>True for the paths the stand-in sites put into cover, poster and frame addresses.</summary>
        public static bool IsImage(string path) =>
            Regex.IsMatch(path, @"\.(jpe?g|png|gif)$", RegexOptions.IgnoreCase) || path.EndsWith("/orig") || path.StartsWith("/images/") || path.StartsWith("/img/");

        /// <summary>
        /// The size an image address asks for: imdb's "CR0,0,W,H", a "WxH" in the name, or the kind of
        /// image kinopoisk's fixed addresses name (film_big cover, sm_film search cover, stills).
        /// </summary>
        public static (int w, int h) SizeOf(string path)
        {
            var m = Regex.Match(path, @"CR\d+,\d+,(\d+),(\d+)");
            if (!m.Success) m = Regex.Match(path, @"(\d{2,4})x(\d{2,4})");
            if (m.Success) return (Math.Clamp(int.Parse(m.Groups[1].Value), 1, 4000), Math.Clamp(int.Parse(m.Groups[2].Value), 1, 4000));
            if (path.Contains("film_big")) return (400, 600);
            if (path.Contains("sm_film") || path.Contains("sm_actor")) return (80, 120);
            if (path.Contains("stills") || path.Contains("frame")) return (960, 540);
            return (400, 600);
        }

        public static byte[] Jpeg(string path)
        {
            var (w, h) = SizeOf(path);
            // One flat colour per address, so two frames of a film differ but each is blank.
            uint hash = 2166136261;
            foreach (var ch in path) hash = (hash ^ ch) * 16777619;
            var color = new SKColor((byte)(120 + hash % 100), (byte)(120 + (hash >> 8) % 100), (byte)(120 + (hash >> 16) % 100));
            return cache.GetOrAdd(w + "x" + h + "#" + color, _ =>
            {
                using var bmp = new SKBitmap(w, h);
                bmp.Erase(color);
                using var img = SKImage.FromBitmap(bmp);
                using var data = img.Encode(SKEncodedImageFormat.Jpeg, 80);
                return data.ToArray();
            });
        }
    }
}
