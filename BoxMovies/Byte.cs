/*
 * Compresses and restores byte arrays with GZip, and uses Android bitmaps to measure, scale and
 * re-encode images as JPEG. ResizeImage and CompressImageByte run on a thread-pool task but block
 * on its Result. Both turn any failure into a fallback value rather than an exception.
 */
using Android.Graphics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BoxMovies
{
	public static class Byte
	{
		public static byte[] Compress(byte[] input)
		{
			byte[] result;
			using (MemoryStream output = new MemoryStream())
			{
				// The GZip stream must be disposed before ToArray so that its final block and
				// footer reach output; reading any earlier would give a truncated archive.
				using (GZipStream gZip = new GZipStream(output, CompressionMode.Compress))
				{
					gZip.Write(input, 0, input.Length);
				}
				result = output.ToArray();
			}
			return result;
		}

		public static byte[] Decompress(this byte[] input)
		{
			if (input == null)
			{
				return null;
			}

			byte[] result;
			using (MemoryStream output = new MemoryStream())
			{
				using (MemoryStream sm = new MemoryStream(input))
				{
					using (var stream = new GZipStream(sm, CompressionMode.Decompress))
					{
						stream.CopyTo(output);
					}
				}

				result = output.ToArray();
			}
			return result;
		}

		public static int[] SizeImage(byte[] imageData)
		{
			BitmapFactory.Options options = new BitmapFactory.Options { InPurgeable = true };
			Bitmap originalImage = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length, options);
			var size = new int[] { originalImage.Width, originalImage.Height };
			originalImage.Recycle();
			return size;
		}

		public static (byte[] img, float width, float height) ResizeImage(this byte[] imageData, float width, float height)
		{
			return Task.Run(() =>
			{
				try
				{
					BitmapFactory.Options options = new BitmapFactory.Options { InPurgeable = true };
					Bitmap originalImage = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length, options);

					float finalWidth = 0f;
					float finalHeight = 0f;
					int originalHeight = originalImage.Height;
					int originalWidth = originalImage.Width;

					// A zero width or height is derived from the other so the aspect ratio is
					// kept: for a 1000×500 image with width 0 and height 100, width = 1000 / (500
					// / 100) = 200.
					if (width == 0f)
					{
						width = originalWidth / (originalHeight / height);
					}
					if (height == 0f)
					{
						height = originalHeight / (originalWidth / width);
					}

					Bitmap resizedBitmap;
					// The longer side decides: portrait images take the requested height, while
					// landscape and square ones take the requested width, and the other side
					// follows the ratio, so the 1000×500 example ends at 200×100.
					if (originalHeight > originalWidth)
					{
						finalHeight = height;
						float scaleHeight = originalHeight / height;
						finalWidth = originalWidth / scaleHeight;
					}
					else
					{
						finalWidth = width;
						float scaleWidth = originalWidth / width;
						finalHeight = originalHeight / scaleWidth;
					}

					resizedBitmap = Bitmap.CreateScaledBitmap(originalImage, (int)finalWidth, (int)finalHeight, true);
					originalImage.Recycle();

					using (MemoryStream ms = new MemoryStream())
					{
						resizedBitmap.Compress(Bitmap.CompressFormat.Jpeg, 80, ms);
						resizedBitmap.Recycle();
						// The returned sizes are the unrounded floats, while the bitmap was built
						// from their truncated int values.
						return (ms.ToArray(), finalWidth, finalHeight);
					}
				}
				catch
				{
					return (null, 0, 0);
				}
			}).Result;
		}

		public static byte[] CompressImageByte(byte[] data)
		{
			return Task.Run(() =>
			{
				try
				{
					Bitmap bitmap = BitmapFactory.DecodeByteArray(data, 0, data.Length);
					using (MemoryStream memoryStream = new MemoryStream())
					{
						bitmap.Compress(Bitmap.CompressFormat.Jpeg, 85, memoryStream);
						bitmap.Recycle();
						return memoryStream.ToArray();
					}
				}
				catch { return data; }
			}).Result;
		}

		public static byte[] StreamToByte(Stream sm)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				sm.CopyTo(memoryStream);
				memoryStream.Dispose();
				return memoryStream.ToArray();
			}
		}
	}

}
