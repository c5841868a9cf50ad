/*
 * Lets the user take a photo with the camera or pick one from the gallery, shows a downscaled
 * preview, and then emails or shares it. The "url" extra of the launching intent is parsed for the
 * email address, prompt, subject and message. Camera capture first asks for permission to write to
 * external storage, then launches the camera with a new target file. OnActivityResult turns the
 * camera or gallery result into CapturedImageURI and loads the preview. That URI and the camera
 * file are saved in the instance bundle so they survive recreation. The send and share menu items
 * act only once an image is loaded.
 */
using System;
using System.Threading.Tasks;
using System.IO;

using Android.App;
using Android.OS;
using Android.Widget;
using Android.Content;
using Android.Provider;
using Android.Graphics;
using Android.Support.V7.App;
using Android.Support.V7.Widget;

using Android;
using Android.Support.V4.Content;
using Android.Content.PM;
using Android.Support.V4.App;
using Android.Views;
using Android.Net;
using Android.Runtime;

namespace GaldaLin.TouchApp.Viewer.Android
{
	[Activity (ParentActivity = typeof(MainActivity), ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.KeyboardHidden)]
	public class PhotoPreviewActivity : AppCompatActivity
	{
		private const string TAG = "PhotoPreviewActivity";
		private const int FILECHOOSER_RESULTCODE_API_16 = 1;
		private const int FILECHOOSER_RESULTCODE_API_21 = 2;
		/// <summary>
		/// Request codes for StartActivityForResult, matched in OnActivityResult.
		/// </summary>
		private const int GALLERY_RESULTCODE = 5;
		private const int TAKEPHOTO_RESULTCODE = 6;
		/// <summary>
		/// Request code for the storage permission, matched only in OnRequestPermissionsResult.
		/// </summary>
		private const int PERMISSION_REQUESTCODE_WRITE_EXTERNAL_CAMERA = 1;
		private const string BUNDLESTATE_CAPTUREDURI = "filename";
		private const string BUNDLESTATE_CAMERA_FILE_URI = "camera_file";

		/// <summary>
		/// The URI of the current image, which LoadImageAsync, SendThis and ShareThis all read.
		/// </summary>
		private global::Android.Net.Uri CapturedImageURI; 
		/// <summary>
		/// The camera target file. It is set before the camera launches so that a successful result
		/// can be turned into a URI.
		/// </summary>
		private Java.IO.File file;
		/// <summary>
		/// The view is looked up again on each access.
		/// </summary>
		private ImageView Thumbnail {
			get {
				return FindViewById<ImageView> (Resource.Id.img_thumbnail);
			}
		}
		/// <summary>
		/// Send and share stay blocked until this flag is true.
		/// </summary>
		private bool IsimageLoaded = false;

		private string IncomingUrl = "";
		private string Prompt = "";
		private string Email = "";
		private string Subject = "";
		private string Message = "";

		private Button btnCam;
		private Button btnGal;
		private global::Android.Support.V7.Widget.Toolbar _toolBar;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			StrictMode.SetVmPolicy (new StrictMode.VmPolicy.Builder ().Build ());
			base.OnCreate (savedInstanceState);
			SetContentView (Resource.Layout.PhotoPreview);

			Thumbnail.Visibility = ViewStates.Gone;

			btnCam = FindViewById<Button> (Resource.Id.btn_cam);
			btnGal = FindViewById<Button> (Resource.Id.btn_gal);
			_toolBar = FindViewById<global::Android.Support.V7.Widget.Toolbar> (Resource.Id.toolbar);
			SetSupportActionBar (_toolBar);

			SupportActionBar.SetDisplayHomeAsUpEnabled (true);
			SupportActionBar.Title = "";

			btnCam.Click += OpenCamera;
			btnGal.Click += OpenGallery;

			// InitializeViewText fills Email, Prompt, Subject and Message from this URL. If the
			// URL is rejected, they stay empty.
			IncomingUrl = Intent.GetStringExtra ("url");
			InitializeViewText (IncomingUrl);
			FindViewById<TextView> (Resource.Id.lbl_prompt).Text = Prompt;
		}

		public override bool OnCreateOptionsMenu (global::Android.Views.IMenu menu)
		{
			MenuInflater.Inflate (Resource.Menu.camera, menu);
			return base.OnCreateOptionsMenu (menu);
		}

		public override bool OnOptionsItemSelected (global::Android.Views.IMenuItem item)
		{
			// Both items need a loaded image; without one, the user only gets a toast.
			if (IsimageLoaded) {
				if (item != null && item.ItemId == Resource.Id.sendimg)
					SendThis (null, null);
				else if (item != null && item.ItemId == Resource.Id.shareimg)
					ShareThis (null, null);
			} else if (item != null && (item.ItemId == Resource.Id.sendimg || item.ItemId == Resource.Id.shareimg)) {
				Toast.MakeText (this, "Please select an image", ToastLength.Short).Show ();
			}
			return base.OnOptionsItemSelected (item);
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();

			file = null;
			CapturedImageURI = null;

			btnCam = null;
			btnGal = null;
		}

		protected override void OnStart ()
		{
			base.OnStart ();

			AppCore.Analytics.SendScreenView ("Camera");
		}

		protected override void OnSaveInstanceState (Bundle outState)
		{
			base.OnSaveInstanceState (outState);
			// The URI and the file path are saved as strings so OnRestoreInstanceState can rebuild
			// them.
			if (CapturedImageURI != null) {
				outState.PutString (BUNDLESTATE_CAPTUREDURI, CapturedImageURI.ToString ());
			}
			if (file != null) {
				outState.PutString (BUNDLESTATE_CAMERA_FILE_URI, file.AbsolutePath);
			}
		}

		protected override async void OnRestoreInstanceState (Bundle savedInstanceState)
		{
			base.OnRestoreInstanceState (savedInstanceState);
			// The camera file is restored first, so a camera result that arrives after recreation
			// can still be turned into a URI.
			string fileName = savedInstanceState.GetString (BUNDLESTATE_CAMERA_FILE_URI, null);
			if (fileName != null) {
				file = new Java.IO.File (fileName);
			}
			// A saved URI means an image was already chosen, so the preview is shown and reloaded.
			if (savedInstanceState.ContainsKey (BUNDLESTATE_CAPTUREDURI) && !String.IsNullOrEmpty(savedInstanceState.GetString (BUNDLESTATE_CAPTUREDURI))) {
				CapturedImageURI = global::Android.Net.Uri.Parse (savedInstanceState.GetString (BUNDLESTATE_CAPTUREDURI));
				FindViewById (Resource.Id.emptyView).Visibility = ViewStates.Gone;
				Thumbnail.Visibility = ViewStates.Visible;
				IsimageLoaded = true;
				await LoadImageAsync (CapturedImageURI);
			}
		}

		protected override async void OnActivityResult (int requestCode, global::Android.App.Result resultCode, Intent data)
		{
			base.OnActivityResult (requestCode, resultCode, data);

			// No result is handled while the activity is finishing.
			if (IsFinishing) {
				return;
			}

			bool loadImage = false;

			if (requestCode == TAKEPHOTO_RESULTCODE) {
				switch (resultCode) {
				case global::Android.App.Result.Ok:
					// The camera writes the photo to the file passed through ExtraOutput, so the
					// URI comes from that file and not from data.
					CapturedImageURI = global::Android.Net.Uri.FromFile (file);
					loadImage = true;
					break;
				case global::Android.App.Result.Canceled:
					// A cancelled capture drops the file reference, so no stale target is saved.
					file = null;
					break;
				}
			} else if (requestCode == GALLERY_RESULTCODE) {
				// A gallery result gives the chosen image URI in data.Data; null data is ignored.
				if (data != null)
					switch (resultCode) {
					case global::Android.App.Result.Ok:
						this.CapturedImageURI = data.Data;
						loadImage = true;
						break;
					case global::Android.App.Result.Canceled:
						break;
					}
			}

			if (loadImage) {
				Thumbnail.Visibility = ViewStates.Visible;
				IsimageLoaded = true;
				FindViewById (Resource.Id.emptyView).Visibility = ViewStates.Gone;
				await LoadImageAsync (CapturedImageURI);
			}
		}

		public override void OnRequestPermissionsResult (int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			if (requestCode == PERMISSION_REQUESTCODE_WRITE_EXTERNAL_CAMERA) {
				// Only the first result is checked, because only one permission is requested.
				if (grantResults.Length > 0 && grantResults [0] == Permission.Granted) {
					TraceLog.Debug (TAG, "WriteExternal permission granted");
					PerformCameraAction ();
				} else {
					TraceLog.Debug (TAG, "WriteExternal permission denied");
				}
			} else {
				TraceLog.Info (TAG, "Ignoring unknown permision request code: {0}", requestCode);
			}
		}

		private async Task LoadImageAsync (global::Android.Net.Uri uri)
		{
			// The preview target is half the screen in each dimension.
			int screenWidth = Resources.DisplayMetrics.WidthPixels / 2;
			int screenHeight = Resources.DisplayMetrics.HeightPixels / 2;
			// The first pass decodes only the bounds, which fills OutWidth and OutHeight without
			// decoding the pixels.
			global::Android.Graphics.BitmapFactory.Options opts = new global::Android.Graphics.BitmapFactory.Options {
				InJustDecodeBounds = true
			};

			TraceLog.Verbose (TAG, "Fetching image dimensions");
			Stream imgStream = ContentResolver.OpenInputStream (uri);
			try {
				await global::Android.Graphics.BitmapFactory.DecodeStreamAsync (imgStream, null, opts);

				if (this.IsFinishing) {
					return;
				}
			} finally {
				if (imgStream != null) {
					imgStream.Dispose ();
				}
			}

			int actualWidth = opts.OutWidth;
			int actualHeight = opts.OutHeight;
			int sample = 1;
			// For example, a 1080x1920 screen gives a 540x960 target. A 3000x4000 image has the
			// larger height, so sample = 4000 / 960 = 4.
			if (actualHeight > screenHeight || actualWidth > screenWidth) {
				//scale the bitmap sample based on the largest dimension so it could fit on the screen
				sample = (actualWidth > actualHeight) ? actualWidth / screenWidth : actualHeight / screenHeight;
			}

			opts.InJustDecodeBounds = false;
			// The decoder treats InSampleSize as a power of two, rounding down.
			opts.InSampleSize = sample;
			TraceLog.Verbose (TAG, "Image dimensions retrieved, sampling at {0}x smaller", sample);
			// A second stream is opened because the bounds pass used up the first.
			imgStream = ContentResolver.OpenInputStream (uri);
			try {
				using (Bitmap bitmap = await global::Android.Graphics.BitmapFactory.DecodeStreamAsync (imgStream, null, opts)) {
					if (this.IsFinishing) {
						return;
					}
					Thumbnail.SetImageBitmap (bitmap);
				}
			} finally {
				if (imgStream != null) {
					imgStream.Dispose ();
				}
			}
		}

		private void SendThis (object sender, EventArgs e)
		{
			AppCore.Analytics.SendEvent ("Camera", "Send");

			var email = new Intent (Intent.ActionSend);
			// The address from the URL is the only recipient, and the image is attached as
			// ExtraStream.
			email.PutExtra (Intent.ExtraEmail, new string[] { Email});
			email.PutExtra (Intent.ExtraSubject, Subject);
			email.PutExtra (Intent.ExtraText, Message);
			email.PutExtra (Intent.ExtraStream, CapturedImageURI);
			// The message/rfc822 type narrows the chooser to email apps.
			email.SetType ("message/rfc822");
			StartActivity (Intent.CreateChooser (email, "Send mail"));
		}

		private void ShareThis (object sender, EventArgs e)
		{
			AppCore.Analytics.SendEvent ("Camera", "Share");
			var email = new Intent (Intent.ActionSend);
			email.SetType ("image/*");
			email.PutExtra (Intent.ExtraStream, CapturedImageURI);
			StartActivity (Intent.CreateChooser (email, "Share Photo"));
		}

		private void OpenCamera (object sender, EventArgs e)
		{
			AppCore.Analytics.SendEvent ("Camera", "Camera");

			// If the permission is already granted, the camera opens directly. Otherwise a dialog
			// explains the need, and the answer arrives in OnRequestPermissionsResult.
			if (ContextCompat.CheckSelfPermission (this, Manifest.Permission.WriteExternalStorage) == global::Android.Content.PM.Permission.Granted) {
				PerformCameraAction ();
				return;
			}

			global::Android.Support.V7.App.AlertDialog.Builder alert = new global::Android.Support.V7.App.AlertDialog.Builder (this);
			alert.SetTitle ("File Permission")
			     .SetMessage ("Camera functionality requires permission to write to external storage.")
			     .SetPositiveButton (global::Android.Resource.String.Ok, (s, ev) => {
				ActivityCompat.RequestPermissions (this, new string[] {Manifest.Permission.WriteExternalStorage}, PERMISSION_REQUESTCODE_WRITE_EXTERNAL_CAMERA);
			})
			     .SetCancelable (false);
			alert.Show ();
		}

		private void PerformCameraAction ()
		{
			if (IsFinishing) {
				return;
			}
			Intent intent = new Intent (MediaStore.ActionImageCapture);

			// Photos go into a folder under the public Pictures directory, which is created if it
			// is missing.
			Java.IO.File dir = new Java.IO.File (global::Android.OS.Environment.GetExternalStoragePublicDirectory (global::Android.OS.Environment.DirectoryPictures), "MyAppCamera");
			if (!dir.Exists ()) {
				dir.Mkdirs ();
			}
			// A GUID in the name gives each capture a new file.
			file = new Java.IO.File (dir, string.Format ("MyAppPhoto_{0}.jpg", Guid.NewGuid ()));
			intent.PutExtra (MediaStore.ExtraOutput, global::Android.Net.Uri.FromFile (file));
			StartActivityForResult (intent, TAKEPHOTO_RESULTCODE);
		}

		private void OpenGallery (object sender, EventArgs e)
		{
			AppCore.Analytics.SendEvent ("Camera", "Gallery");

			var imageIntent = new Intent ();
			imageIntent.SetType ("image/*");
			imageIntent.SetAction (Intent.ActionGetContent);
			StartActivityForResult (Intent.CreateChooser (imageIntent, "Select Picture"), GALLERY_RESULTCODE);
		}

		protected void InitializeViewText (string url)
		{
			// Each check returns early, leaving the remaining fields empty. If the email is
			// missing, Prompt, Subject and Message stay empty too.
			if (!GaldaLin.TouchApp.Footer.FooterNativeUri.IsNativeUri(url)) {
				TraceLog.Warn (TAG, "Could not parse camera url: {0}", url);
				return;
			}
			var u = GaldaLin.TouchApp.Footer.FooterNativeUri.Parse (url);
			if (u.Action != "camera") {
				TraceLog.Warn (TAG, "Url is not for a camera action: {0}", url);
				return;
			}
			Email = u.QueryValues.GetValue ("email");
			if (string.IsNullOrWhiteSpace (Email)) {
				TraceLog.Warn (TAG, "No email specified for camera action");
				return;
			}
			Prompt = u.QueryValues.GetValue ("prompt");
			Subject = u.QueryValues.GetValue ("subject");
			Message = u.QueryValues.GetValue ("message");
		}
	}
}
