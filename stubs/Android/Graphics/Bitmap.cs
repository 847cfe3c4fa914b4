// Stand-in for Android.Graphics Bitmap and BitmapFactory: decode, scale and JPEG encode handed on to SkiaSharp.
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public class Bitmap
    {
        public enum CompressFormat { Jpeg, Png, Webp }

        readonly SKBitmap bitmap;

        internal Bitmap(SKBitmap bitmap)
        {
            this.bitmap = bitmap;
        }

        public int Width => bitmap.Width;
        public int Height => bitmap.Height;

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            var info = new SKImageInfo(dstWidth, dstHeight, src.bitmap.ColorType, src.bitmap.AlphaType);
            return new Bitmap(src.bitmap.Resize(info, filter ? SKFilterQuality.High : SKFilterQuality.None));
        }

        /// <summary>
        /// Quality outside 0 to 100 is passed to SkiaSharp unchecked here, whereas Android's
        /// compress throws IllegalArgumentException for it.
        /// </summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var skFormat = format == CompressFormat.Png ? SKEncodedImageFormat.Png : format == CompressFormat.Webp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg;
            using (var data = bitmap.Encode(skFormat, quality))
            {
                if (data == null) return false;
                data.SaveTo(stream);
                return true;
            }
        }

        public void Recycle()
        {
            bitmap.Dispose();
        }
    }

    public static class BitmapFactory
    {
        public class Options
        {
            public bool InPurgeable { get; set; }
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, null);

        // Null for data that is no image, as on Android.
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            var bitmap = SKBitmap.Decode(new System.ReadOnlySpan<byte>(data, offset, length));
            return bitmap == null ? null : new Bitmap(bitmap);
        }
    }
}
