// Stand-in for Android.Graphics: bitmaps decoded for real with SkiaSharp (InJustDecodeBounds, InSampleSize as a power of two).
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Runtime;
using SkiaSharp;

namespace Android.Graphics
{
	public class Rect : Java.Lang.Object
	{
		public Rect() { }
		public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
		public int Left { get; set; }
		public int Top { get; set; }
		public int Right { get; set; }
		public int Bottom { get; set; }
	}

	public sealed class Bitmap : Java.Lang.Object
	{
		SKBitmap native;
		internal Bitmap(SKBitmap native) { this.native = native; Width = native.Width; Height = native.Height; }
		public int Width { get; }
		public int Height { get; }
		public bool IsRecycled => native == null;
		public void Recycle() { native?.Dispose(); native = null; }
		protected override void Dispose(bool disposing) => Recycle();
		public override string ToString() => $"Bitmap {Width}x{Height}";
	}

	public class BitmapFactory : Java.Lang.Object
	{
		public class Options : Java.Lang.Object
		{
			public bool InJustDecodeBounds { get; set; }
			public int InSampleSize { get; set; }
			public int OutWidth { get; set; }
			public int OutHeight { get; set; }
			public string OutMimeType { get; set; }
		}

		public static Bitmap DecodeStream(Stream stream) => Decode(stream, null);
		/// <summary>
		/// outPadding is ignored here; Android fills it with a nine-patch image's padding, or with
		/// -1 on each side when the image has none.
		/// </summary>
		public static Bitmap DecodeStream(Stream stream, Rect outPadding, Options opts) => Decode(stream, opts);
		public static Task<Bitmap> DecodeStreamAsync(Stream stream) => DecodeStreamAsync(stream, null, null);
		public static async Task<Bitmap> DecodeStreamAsync(Stream stream, Rect outPadding, Options opts)
		{
			Platform.BeginWork();
			try {
				return await Task.Run(() => Decode(stream, opts));
			} finally {
				Platform.EndWork();
			}
		}
		public static Bitmap DecodeFile(string pathName) => DecodeFile(pathName, null);
		public static Bitmap DecodeFile(string pathName, Options opts)
		{
			if (!File.Exists(pathName))
				return null;
			using (var s = File.OpenRead(pathName))
				return Decode(s, opts);
		}

		static Bitmap Decode(Stream stream, Options opts)
		{
			if (stream == null)
				return null;
			var mem = new MemoryStream();
			stream.CopyTo(mem);
			using (var data = SKData.CreateCopy(mem.ToArray()))
			using (var codec = SKCodec.Create(data)) {
				if (codec == null) {
					if (opts != null) { opts.OutWidth = opts.OutHeight = -1; opts.OutMimeType = null; }
					return null;
				}
				int sample = 1;
				while (opts != null && sample * 2 <= opts.InSampleSize)
					sample *= 2;
				int w = Math.Max(1, codec.Info.Width / sample), h = Math.Max(1, codec.Info.Height / sample);
				if (opts != null) {
					opts.OutWidth = w;
					opts.OutHeight = h;
					opts.OutMimeType = "image/" + codec.EncodedFormat.ToString().ToLowerInvariant();
				}
				if (opts != null && opts.InJustDecodeBounds)
					return null;
				var full = SKBitmap.Decode(codec);
				if (full == null)
					return null;
				if (sample == 1)
					return new Bitmap(full);
				using (full)
					return new Bitmap(full.Resize(new SKImageInfo(w, h), new SKSamplingOptions(SKFilterMode.Linear)));
			}
		}

		/// The stand-in camera's photo: a real 1600x1200 JPEG.
		public static void WriteCameraPhoto(string path)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (var bmp = new SKBitmap(1600, 1200))
			using (var canvas = new SKCanvas(bmp))
			using (var paint = new SKPaint { IsAntialias = true }) {
				canvas.Clear(new SKColor(135, 190, 235));
				paint.Color = new SKColor(70, 140, 60);
				canvas.DrawRect(0, 800, 1600, 400, paint);
				paint.Color = new SKColor(250, 210, 60);
				canvas.DrawCircle(1250, 260, 140, paint);
				using (var image = SKImage.FromBitmap(bmp))
				using (var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 90))
				using (var file = File.Create(path))
					jpeg.SaveTo(file);
			}
		}
	}
}

namespace Android.Graphics.Drawables
{
	public class Drawable : Java.Lang.Object
	{
		internal Drawable(int resourceId) { ResourceId = resourceId; }
		protected Drawable() { }
		/// Stand-in: the image resource this drawable shows (0 for a bitmap).
		public int ResourceId { get; }
		internal Bitmap Bitmap { get; set; }
		public override string ToString() => Bitmap != null ? Bitmap.ToString() : "@drawable/" + (Platform.ResourceName("Drawable", ResourceId) ?? ResourceId.ToString());
	}

	public class BitmapDrawable : Drawable
	{
		/// <summary>
		/// res is ignored here, unlike Android, which uses it to set the drawable's target density.
		/// </summary>
		public BitmapDrawable(Android.Content.Res.Resources res, Bitmap bitmap) { Bitmap = bitmap; }
	}
}
