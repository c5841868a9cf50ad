/*
 * Checks the photo screen that a footer camera link opens: picking from the gallery, thumbnail
 * scaling, sending by email and sharing, the prompt rules and the camera permission result.
 * StartPhotoScreen taps FooterTests.CameraLink and waits for PhotoPreviewActivity. WriteImage
 * gives each picked file a real PNG of the requested size.
 */
using System.IO;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using SkiaSharp;
using StandIn.Device;
using Xunit;

namespace TouchApp.Tests
{
	public class PhotoTests
	{
		static Phone StartPhotoScreen ()
		{
			var phone = TestPhone.Start ();
			((WebView)phone.View ("htmlViewFooter")).TapLink (FooterTests.CameraLink);
			Platform.Pump ();
			Assert.IsType<PhotoPreviewActivity> (phone.Top);
			return phone;
		}

		/// <summary>
		/// Writes a single-colour PNG of the given size into a fresh folder with SkiaSharp and
		/// returns its path.
		/// </summary>
		static string WriteImage (int width, int height)
		{
			string path = Path.Combine (TestPhone.NewDataDir (), $"img{width}x{height}.png");
			using (var bmp = new SKBitmap (width, height))
			using (var canvas = new SKCanvas (bmp)) {
				canvas.Clear (new SKColor (135, 190, 235));
				using (var image = SKImage.FromBitmap (bmp))
				using (var png = image.Encode (SKEncodedImageFormat.Png, 100))
				using (var file = File.Create (path))
					png.SaveTo (file);
			}
			return path;
		}

		[Fact]
		public void GalleryImageShowsAndIsSent ()
		{
			var phone = StartPhotoScreen ();
			var thumbnail = (ImageView)phone.View ("img_thumbnail");
			Assert.Equal (ViewStates.Gone, thumbnail.Visibility);
			// Sending before an image has been picked only shows a toast.
			Assert.True (phone.Run ("menu sendimg").Has ("toast: Please select an image"));

			phone.Run ("click btn_gal");
			// The gallery button raises a chooser whose wrapped intent is GET_CONTENT.
			Assert.Equal (Intent.ActionGetContent, ((Intent)Platform.PendingExternal.GetParcelableExtra (Intent.ExtraIntent)).Action);
			string path = WriteImage (4000, 3000);
			phone.Run ($"result ok file://{path}");
			Assert.Equal (ViewStates.Gone, phone.View ("emptyView").Visibility);
			Assert.Equal (ViewStates.Visible, thumbnail.Visibility);
			// A 4000x3000 image is shown as 1000x750 once sampled down.
			Assert.Equal ("bitmap 1000x750", thumbnail.ImageDescription);

			var shown = phone.Run ("menu sendimg");
			// The email intent takes the address, subject and message from the camera link and
			// attaches the picked file.
			Assert.True (shown.Has ($"android.intent.extra.EMAIL=[photos@example.com] android.intent.extra.SUBJECT=Photo android.intent.extra.TEXT=Hello android.intent.extra.STREAM=file://{path}"));
			Assert.True (phone.Run ("menu shareimg").Has ($"intent: share android.intent.action.SEND type=image/* android.intent.extra.STREAM=file://{path}"));
		}

		[Fact]
		public void SampleFollowsTheLargerSideAgainstHalfTheScreen ()
		{
			var phone = StartPhotoScreen ();
			var thumbnail = (ImageView)phone.View ("img_thumbnail");
			// Half screen 540x960. 4000x3000: 4000/540 = 7 (the decoder takes 4); 1000x2000: 2000/960 = 2;
			// 1080x600: 1080/540 = 2; 1200x1200: not wider, so 1200/960 = 1; 540x960 fits.
			foreach (var (w, h, shown) in new [] { (4000, 3000, "1000x750"), (1000, 2000, "500x1000"),
				(1080, 600, "540x300"), (1200, 1200, "1200x1200"), (540, 960, "540x960") }) {
				phone.Run ("click btn_gal");
				var lines = phone.Run ($"result ok file://{WriteImage (w, h)}");
				Assert.Equal ("bitmap " + shown, thumbnail.ImageDescription);
				// The log gives the computed factor of 7, not the 4 that the decoder applies.
				if (w == 4000)
					Assert.True (lines.Has ("sampling at 7x smaller"));
			}
		}

		/// <summary>
		/// The prompt shows only for a native camera link that has an email; a missing email,
		/// another action, an http URL or no url all give "".
		/// </summary>
		[Theory]
		[InlineData ("native://camera?email=a%40b.com&prompt=Hi%20there", "Hi there")]
		[InlineData ("native://camera?prompt=Hi", "")]
		[InlineData ("native://other?email=a%40b.com&prompt=Hi", "")]
		[InlineData ("http://127.0.0.1/camera?email=a%40b.com&prompt=Hi", "")]
		[InlineData (null, "")]
		public void PromptShowsOnlyForACameraLinkWithEmail (string url, string prompt)
		{
			var phone = TestPhone.Start ();
			var intent = new Intent (phone.Top, typeof (PhotoPreviewActivity));
			intent.PutExtra ("url", url);
			phone.Top.StartActivity (intent);
			Platform.Pump ();
			Assert.Equal (prompt, ((TextView)phone.View ("lbl_prompt")).Text);
		}

		[Fact]
		public void PermissionResultStartsTheCameraOnlyWhenGranted ()
		{
			var phone = StartPhotoScreen ();
			var activity = phone.Top;
			// A wrong request code, empty arrays or a denied permission each start nothing.
			activity.OnRequestPermissionsResult (1, new string [0], new Permission [0]);
			activity.OnRequestPermissionsResult (2, new [] { Android.Manifest.Permission.WriteExternalStorage }, new [] { Permission.Granted });
			activity.OnRequestPermissionsResult (1, new [] { Android.Manifest.Permission.WriteExternalStorage }, new [] { Permission.Denied });
			Platform.Pump ();
			Assert.Null (Platform.PendingExternal);

			// A granted result for code 1 starts the camera with its output under
			// Pictures/MyAppCamera.
			activity.OnRequestPermissionsResult (1, new [] { Android.Manifest.Permission.WriteExternalStorage }, new [] { Permission.Granted });
			Platform.Pump ();
			var output = (Android.Net.Uri)Platform.PendingExternal.GetParcelableExtra (Android.Provider.MediaStore.ExtraOutput);
			Assert.StartsWith (Path.Combine (Platform.DataDir, "Pictures", "MyAppCamera"), output.Path);
			// The result arrives after a recreate and still shows the photo, so the output path
			// survives the recreation.
			phone.Run ("recreate");
			phone.Run ("result ok");
			Assert.Equal ("bitmap 800x600", ((ImageView)phone.View ("img_thumbnail")).ImageDescription);
		}
	}
}
