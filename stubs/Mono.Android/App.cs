// Stand-in for Android.App (activities, fragments, downloads) and the host's activity stack, outside apps, broadcasts and permissions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }
	public enum FragmentTransit { None = 0, FragmentOpen = 4097, FragmentFade = 4099, FragmentClose = 8194 }
	public enum DownloadVisibility { Visible = 0, VisibleNotifyCompleted = 1, Hidden = 2, VisibleNotifyOnlyCompletion = 3 }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public string Name { get; set; }
		public bool MainLauncher { get; set; }
		public bool Exported { get; set; }
		public bool NoHistory { get; set; }
		public bool HardwareAccelerated { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; } = ScreenOrientation.Unspecified;
		public Type ParentActivity { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) { Actions = actions; }
		public string[] Actions { get; }
		public string[] Categories { get; set; }
		public string DataScheme { get; set; }
		public string DataHost { get; set; }
	}

	public class Application : Context
	{
		public static Context Context { get; private set; } = new Application();
		internal static void Reset() => Context = new Application();
	}

	public class Activity : Context
	{
		internal enum State { New, Created, Started, Resumed, Paused, Stopped, Destroyed }
		internal State state;
		internal Bundle pendingSaved;
		internal Activity caller;
		internal int requestCode = -1;
		internal Result resultCode = Result.Canceled;
		internal Intent resultData;
		internal List<(int code, Result result, Intent data)> pendingResults = new List<(int, Result, Intent)>();
		internal bool menuRequested;
		internal readonly FrameLayout content;
		FragmentManager fragmentManager;

		public Activity() { content = new FrameLayout(this) { Id = Android.Resource.Id.Content }; }

		public Intent Intent { get; set; }
		public bool IsFinishing { get; internal set; }
		public bool IsDestroyed => state == State.Destroyed;
		/// <summary>
		/// Only stored in this stub, where on Android setting the title also changes the title
		/// shown on the screen.
		/// </summary>
		public string Title { get; set; }
		/// <summary>
		/// Only stored in this stub; on Android, setting a requested orientation can rotate the
		/// screen and recreate the activity through a configuration change.
		/// </summary>
		public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;
		/// Stand-in: the options menu as created by OnCreateOptionsMenu (null before, or when it returned false).
		public IMenu OptionsMenu { get; internal set; }
		/// Stand-in: the window's content view (holds what SetContentView set).
		public ViewGroup ContentView => content;
		public FragmentManager FragmentManager => fragmentManager ?? (fragmentManager = new FragmentManager(this));
		public virtual MenuInflater MenuInflater => new MenuInflater(this);
		public LayoutInflater LayoutInflater => LayoutInflater.From(this);

		public void SetContentView(int layoutResID)
		{
			content.RemoveAllViews();
			LayoutInflater.Inflate(layoutResID, content, true);
		}
		public void SetContentView(View view)
		{
			content.RemoveAllViews();
			content.AddView(view);
		}
		public View FindViewById(int id) => content.FindViewById(id);
		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
		public void RunOnUiThread(Action action)
		{
			if (Platform.IsUiThread) action();
			else Platform.Post(action);
		}

		public override void StartActivity(Intent intent) => Platform.StartActivity(this, intent, -1);
		public void StartActivityForResult(Intent intent, int requestCode) => Platform.StartActivity(this, intent, requestCode);
		public void StartActivityForResult(Type activityType, int requestCode) => StartActivityForResult(new Intent(this, activityType), requestCode);
		public void SetResult(Result resultCode) { this.resultCode = resultCode; resultData = null; }
		public void SetResult(Result resultCode, Intent data) { this.resultCode = resultCode; resultData = data; }
		public virtual void Finish() => Platform.Finish(this);
		public void InvalidateOptionsMenu() => Platform.Post(() => Platform.CreateMenu(this));

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnRestart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnNewIntent(Intent intent) { }
		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		protected virtual void OnSaveInstanceState(Bundle outState) { }
		protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
		public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
		public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
		/// <summary>
		/// In this stub the base method itself finishes the activity for Home when a ParentActivity
		/// is set; on Android the base returns false and up navigation happens afterwards through
		/// OnNavigateUp, and only when the action bar shows the up button.
		/// </summary>
		public virtual bool OnOptionsItemSelected(IMenuItem item)
		{
			var parent = GetType().GetCustomAttribute<ActivityAttribute>()?.ParentActivity;
			if (item?.ItemId == Android.Resource.Id.Home && parent != null) {
				Finish();
				return true;
			}
			return false;
		}
		public virtual void OnBackPressed() => Finish();
		public virtual bool OnTouchEvent(MotionEvent e) => false;
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

		/// Sends a touch to the topmost visible view that listens for touches, else to OnTouchEvent.
		public virtual bool DispatchTouchEvent(MotionEvent ev)
		{
			var target = content.TouchTarget();
			return (target != null && target.DispatchTouchEvent(ev)) || OnTouchEvent(ev);
		}

		internal void DoCreate(Bundle b) => OnCreate(b);
		internal void DoStart() => OnStart();
		internal void DoRestart() => OnRestart();
		internal void DoResume() => OnResume();
		internal void DoPause() => OnPause();
		internal void DoStop() => OnStop();
		internal void DoDestroy() => OnDestroy();
		internal void DoNewIntent(Intent i) => OnNewIntent(i);
		internal void DoActivityResult(int code, Result result, Intent data) => OnActivityResult(code, result, data);
		internal void DoSave(Bundle b) => OnSaveInstanceState(b);
		internal void DoRestore(Bundle b) => OnRestoreInstanceState(b);
		internal void EachFragment(Action<Fragment> a) { if (fragmentManager != null) foreach (var f in fragmentManager.Fragments.ToList()) a(f); }
	}

	public class Fragment : Java.Lang.Object
	{
		internal bool added;
		public Bundle Arguments { get; set; }
		public View View { get; internal set; }
		public Activity Activity { get; internal set; }
		public Context Context => Activity;
		public bool IsAdded => added && Activity != null;
		public bool IsVisible => IsAdded && View != null && View.Parent != null && View.Visibility == ViewStates.Visible;
		public Android.Content.Res.Resources Resources => (Activity ?? throw new Java.Lang.IllegalStateException($"Fragment {GetType().Name} not attached to an activity")).Resources;
		public FragmentManager FragmentManager => Activity?.FragmentManager;
		public string GetString(int resId) => Resources.GetString(resId);
		public string GetString(int resId, params Java.Lang.Object[] formatArgs) => Resources.GetString(resId, formatArgs);
		public void StartActivity(Intent intent) => (Activity ?? throw new Java.Lang.IllegalStateException("Fragment not attached")).StartActivity(intent);
		/// <summary>
		/// When the fragment is not attached this stub does nothing, where Android throws
		/// IllegalStateException; the result also reaches the activity's OnActivityResult with the
		/// request code unchanged, not the fragment as on Android.
		/// </summary>
		public void StartActivityForResult(Intent intent, int requestCode) => Activity?.StartActivityForResult(intent, requestCode);

		public virtual void OnAttach(Context context) { }
		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
		public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
		public virtual void OnStart() { }
		public virtual void OnResume() { }
		public virtual void OnPause() { }
		public virtual void OnStop() { }
		public virtual void OnDestroyView() { }
		public virtual void OnDestroy() { }
		public virtual void OnDetach() { }
	}

	public class FragmentManager : Java.Lang.Object
	{
		readonly Activity activity;
		internal readonly List<Fragment> Fragments = new List<Fragment>();
		internal FragmentManager(Activity activity) { this.activity = activity; }
		public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

		internal void Add(int containerId, Fragment f)
		{
			// Adding a fragment that is already added is silently ignored here, where Android
			// throws IllegalStateException.
			if (activity.IsDestroyed || f.added)
				return;
			var container = activity.FindViewById(containerId) as ViewGroup
				?? throw new Java.Lang.IllegalArgumentException($"No view found for id 0x{containerId:x} ({Platform.ResourceName("Id", containerId)}) for fragment {f.GetType().Name}");
			f.added = true;
			f.Activity = activity;
			Fragments.Add(f);
			f.OnAttach(activity);
			f.OnCreate(null);
			var view = f.OnCreateView(activity.LayoutInflater, container, null);
			f.View = view;
			if (view != null) {
				container.AddView(view);
				f.OnViewCreated(view, null);
			}
			if (activity.state >= Activity.State.Started && activity.state != Activity.State.Destroyed) f.OnStart();
			if (activity.state == Activity.State.Resumed) f.OnResume();
		}

		internal void Remove(Fragment f, bool activityGone = false)
		{
			if (!f.added)
				return;
			if (activity.state == Activity.State.Resumed && !activityGone) f.OnPause();
			if (!activityGone && activity.state >= Activity.State.Started && activity.state <= Activity.State.Paused) f.OnStop();
			if (f.View != null) {
				(f.View.Parent as ViewGroup)?.RemoveView(f.View);
				f.OnDestroyView();
				f.View = null;
			}
			f.OnDestroy();
			f.OnDetach();
			f.added = false;
			f.Activity = null;
			Fragments.Remove(f);
		}
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentManager manager;
		readonly List<Action> ops = new List<Action>();
		internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }
		public FragmentTransaction Add(int containerViewId, Fragment fragment) { ops.Add(() => manager.Add(containerViewId, fragment)); return this; }
		/// <summary>
		/// The tag is dropped in this stub, where Android records it so the fragment can later be
		/// found by tag.
		/// </summary>
		public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => Add(containerViewId, fragment);
		public FragmentTransaction Remove(Fragment fragment) { ops.Add(() => manager.Remove(fragment)); return this; }
		public FragmentTransaction Replace(int containerViewId, Fragment fragment)
		{
			ops.Add(() => {
				foreach (var f in manager.Fragments.Where(f => f.View?.Parent is View p && p.Id == containerViewId).ToList())
					manager.Remove(f);
				manager.Add(containerViewId, fragment);
			});
			return this;
		}
		/// <summary>
		/// The transition is ignored in this stub, where Android animates the fragment change with
		/// it.
		/// </summary>
		public FragmentTransaction SetTransition([GeneratedEnum] FragmentTransit transit) => this;
		/// <summary>
		/// Unlike Android, Commit here never throws once the activity's state has been saved, so
		/// CommitAllowingStateLoss behaves exactly the same; the operations still run later on the
		/// UI thread, as on Android.
		/// </summary>
		public int Commit()
		{
			var run = ops.ToList();
			Platform.Post(() => run.ForEach(op => op()));
			// Always 0 here, where Android returns the back stack entry's id, or a negative number
			// when the transaction was not added to the back stack.
			return 0;
		}
		public int CommitAllowingStateLoss() => Commit();
	}

	/// Downloads for real over HttpClient into DataDir/Download, with the request's headers.
	public class DownloadManager : Java.Lang.Object
	{
		const string TAG = "DownloadManager";
		long nextId = 1;

		public class Request : Java.Lang.Object
		{
			internal readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
			internal string MimeType, DestinationDir, DestinationName;
			internal bool Scan;
			public Request(Android.Net.Uri uri) { Uri = uri; }
			public Android.Net.Uri Uri { get; }
			public Request AddRequestHeader(string header, string value) { Headers.Add(new KeyValuePair<string, string>(header, value)); return this; }
			public Request SetMimeType(string mimeType) { MimeType = mimeType; return this; }
			/// <summary>
			/// SetTitle, SetDescription and SetNotificationVisibility ignore their arguments in
			/// this stub, where Android uses them for the download's system notification.
			/// </summary>
			public Request SetTitle(string title) => this;
			public Request SetDescription(string description) => this;
			public void AllowScanningByMediaScanner() => Scan = true;
			public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
			/// <summary>
			/// Android saves to subPath, which may include folders, inside the shared external
			/// storage folder for dirType; this stub saves under DataDir and dirType, and Enqueue
			/// keeps only subPath's last segment through Path.GetFileName.
			/// </summary>
			public Request SetDestinationInExternalPublicDir(string dirType, string subPath) { DestinationDir = dirType; DestinationName = subPath; return this; }
		}

		public long Enqueue(Request request)
		{
			long id = nextId++;
			var url = request.Uri.ToString();
			var agent = request.Headers.FirstOrDefault(h => h.Key == "User-Agent").Value;
			Platform.Show("download: started " + url + (agent == null ? "" : $" user-agent=\"{agent}\""));
			// Without a network this stub gives up at once and reports a failure, where Android
			// keeps the download queued until a connection is available.
			if (!Platform.NetworkOn) {
				Platform.Show($"download: failed {url}: no network");
				return id;
			}
			Platform.BeginWork();
			Task.Run(async () => {
				try {
					using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
					using (var msg = new HttpRequestMessage(HttpMethod.Get, url)) {
						foreach (var h in request.Headers)
							msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
						using (var resp = await http.SendAsync(msg)) {
							resp.EnsureSuccessStatusCode();
							var name = request.DestinationName ?? resp.Content.Headers.ContentDisposition?.FileNameStar ?? resp.Content.Headers.ContentDisposition?.FileName?.Trim('"')
								?? request.Uri.LastPathSegment ?? "download";
							name = Path.GetFileName(name);
							var dir = Path.Combine(Platform.DataDir, request.DestinationDir ?? "Download");
							Directory.CreateDirectory(dir);
							var path = Path.Combine(dir, name);
							for (int n = 1; File.Exists(path); n++)
								path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)}-{n}{Path.GetExtension(name)}");
							var bytes = await resp.Content.ReadAsByteArrayAsync();
							await File.WriteAllBytesAsync(path, bytes);
							Platform.Show($"download: saved {Path.GetFileName(path)} ({bytes.Length} bytes) to {dir}");
							if (request.Scan)
								Android.Media.MediaScannerConnection.ScanFile(Application.Context, new[] { path }, new[] { request.MimeType ?? resp.Content.Headers.ContentType?.MediaType }, null);
						}
					}
				} catch (Exception e) {
					Platform.Show($"download: failed {url}: {e.GetBaseException().Message}");
				} finally {
					Platform.EndWork();
				}
			});
			return id;
		}
	}
}

namespace Android.Content.PM
{
	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
	[Flags]
	public enum ConfigChanges
	{
		Mcc = 1, Mnc = 2, Locale = 4, Touchscreen = 8, Keyboard = 16, KeyboardHidden = 32, Navigation = 64, Orientation = 128,
		ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048, Density = 4096, LayoutDirection = 8192,
	}
	public enum ScreenOrientation
	{
		Unspecified = -1, Landscape = 0, Portrait = 1, User = 2, Behind = 3, Sensor = 4, Nosensor = 5, SensorLandscape = 6,
		SensorPortrait = 7, ReverseLandscape = 8, ReversePortrait = 9, FullSensor = 10,
	}
	public enum Permission { Granted = 0, Denied = -1 }
}

namespace Android
{
	public sealed class Manifest
	{
		public static class Permission
		{
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string AccessNetworkState = "android.permission.ACCESS_NETWORK_STATE";
			public const string Camera = "android.permission.CAMERA";
			public const string Internet = "android.permission.INTERNET";
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
		}
	}
}

namespace Android.Provider
{
	public sealed class MediaStore
	{
		public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
		public const string ExtraOutput = "output";
	}
}

namespace Android.Media
{
	public static class MediaScannerConnection
	{
		/// <summary>
		/// Only logs each path in this stub, where Android adds the files to the media database and
		/// calls the callback for each file; mimeTypes and callback are ignored here.
		/// </summary>
		public static void ScanFile(Context context, string[] paths, string[] mimeTypes, Java.Lang.Object callback)
		{
			foreach (var p in paths)
				Android.Util.Log.D("MediaScanner", "scanned " + p);
		}
	}
}

namespace Android.Runtime
{
	public static partial class Platform
	{
		static List<Activity> stack = new List<Activity>();
		static Dictionary<string, object> services = new Dictionary<string, object>();
		static List<(BroadcastReceiver receiver, IntentFilter filter, Context context)> receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();
		internal static List<global::Android.Support.V7.App.AlertDialog> dialogs = new List<global::Android.Support.V7.App.AlertDialog>();
		static bool networkOn = true;
		static Activity externalFrom, permissionFrom;
		static Intent externalTarget;
		static int externalCode, permissionCode;
		static string[] permissionAsked, permissionAll;

		static void ResetApp()
		{
			stack = new List<Activity>();
			services = new Dictionary<string, object>();
			receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();
			dialogs = new List<global::Android.Support.V7.App.AlertDialog>();
			PendingExternal = null;
			externalFrom = permissionFrom = null;
			externalTarget = null;
			permissionAsked = permissionAll = null;
		}

		internal static T Single<T>(string key, Func<T> make)
		{
			lock (services) {
				if (!services.TryGetValue(key, out var v))
					services[key] = v = make();
				return (T)v;
			}
		}

		// ---- activities ----
		public static IReadOnlyList<Activity> Activities => stack.ToList();
		public static Activity TopActivity => stack.LastOrDefault();
		static string Name(Activity a) => a.GetType().Name;

		static Type LauncherType => AppAssembly?.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
			?? throw new InvalidOperationException("The app has no activity with MainLauncher = true");

		/// Starts the launcher activity (synchronously: created, started and resumed when this returns).
		public static Activity Launch()
		{
			CheckUi();
			var intent = new Intent(Application.Context, LauncherType) { Action = Intent.ActionMain };
			intent.AddCategory(Intent.CategoryLauncher);
			StartInternal(null, intent, -1);
			return TopActivity;
		}

		/// A new intent to the app's launcher activity, as a notification tap sends.
		public static void SendIntent(Intent intent)
		{
			var copy = new Intent(intent);
			copy.Component = copy.Component ?? LauncherType;
			copy.AddFlags(ActivityFlags.NewTask);
			Post(() => StartInternal(null, copy, -1));
		}

		internal static void StartActivity(Context from, Intent intent, int requestCode)
		{
			if (intent == null)
				throw new ArgumentNullException(nameof(intent));
			if (intent.Component == null) {
				StartExternal(from as Activity ?? TopActivity, intent, requestCode);
				return;
			}
			if (!typeof(Activity).IsAssignableFrom(intent.Component))
				throw new ActivityNotFoundException("Unable to find explicit activity class " + intent.Component.FullName);
			var copy = new Intent(intent);
			var caller = from as Activity;
			Post(() => StartInternal(caller, copy, requestCode));
		}

		static void StartInternal(Activity from, Intent intent, int requestCode)
		{
			var type = intent.Component;
			var mode = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? LaunchMode.Multiple;
			var top = TopActivity;
			var existing = mode == LaunchMode.SingleTask || mode == LaunchMode.SingleInstance || (mode == LaunchMode.SingleTop && top?.GetType() == type)
				? stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing) : null;
			if (existing != null) {
				Show("activity: new intent " + Name(existing));
				foreach (var above in stack.Skip(stack.IndexOf(existing) + 1).Reverse().ToList())
					if (above != top) {
						above.IsFinishing = true;
						stack.Remove(above);
						Destroy(above);
					}
				if (top != existing && top.state == Activity.State.Resumed)
					Pause(top);
				if (top != existing)
					top.IsFinishing = true;
				stack.Remove(existing);
				stack.Add(existing);
				BringToFront(existing, () => existing.DoNewIntent(intent));
				if (top != existing) {
					stack.Remove(top);
					if (top.state != Activity.State.Stopped) Stop(top);
					Destroy(top);
				}
				return;
			}
			var a = (Activity)Activator.CreateInstance(type);
			a.Intent = intent;
			if (requestCode >= 0 && from != null) {
				a.caller = from;
				a.requestCode = requestCode;
			}
			if (top != null && top.state == Activity.State.Resumed)
				Pause(top);
			stack.Add(a);
			Show("activity: start " + Name(a));
			a.state = Activity.State.Created;
			a.DoCreate(null);
			if (a.IsFinishing || a.state == Activity.State.Destroyed)
				return;
			Start(a);
			Resume(a);
			if (top != null && (top.state == Activity.State.Paused))
				Stop(top);
		}

		static void Start(Activity a)
		{
			a.state = Activity.State.Started;
			a.DoStart();
			a.EachFragment(f => f.OnStart());
		}

		static void Resume(Activity a)
		{
			a.state = Activity.State.Resumed;
			a.DoResume();
			a.EachFragment(f => f.OnResume());
			// As on a phone, the options menu exists before any other work runs (a page's load finishing, say).
			if (!a.menuRequested) {
				a.menuRequested = true;
				CreateMenu(a);
			}
		}

		static void Pause(Activity a)
		{
			a.state = Activity.State.Paused;
			a.EachFragment(f => f.OnPause());
			a.DoPause();
		}

		static void Stop(Activity a)
		{
			a.state = Activity.State.Stopped;
			a.EachFragment(f => f.OnStop());
			a.DoStop();
		}

		static void Destroy(Activity a)
		{
			if (a.state == Activity.State.Destroyed)
				return;
			a.state = Activity.State.Destroyed;
			a.EachFragment(f => a.FragmentManager.Remove(f, true));
			foreach (var d in dialogs.Where(d => d.Owner == a).ToList())
				d.Dismiss();
			lock (receivers)
				if (receivers.RemoveAll(r => r.context == a) > 0)
					global::Android.Util.Log.E("ActivityThread", $"Activity {Name(a)} has leaked an IntentReceiver that was registered here");
			a.DoDestroy();
		}

		/// Makes a (already on top of the stack) the resumed activity: creates it when it was recreated while hidden, restarts it
		/// when stopped, delivers waiting results and then resumes it.
		static void BringToFront(Activity a, Action beforeResume = null)
		{
			if (a.state == Activity.State.Resumed)
				Pause(a);
			if (a.pendingSaved != null) {
				var saved = a.pendingSaved;
				a.pendingSaved = null;
				a.state = Activity.State.Created;
				a.DoCreate(saved);
				Start(a);
				a.DoRestore(saved);
			} else if (a.state == Activity.State.Stopped) {
				a.DoRestart();
				Start(a);
			}
			foreach (var r in a.pendingResults.ToList()) {
				a.pendingResults.Remove(r);
				a.DoActivityResult(r.code, r.result, r.data);
			}
			beforeResume?.Invoke();
			if (a.state != Activity.State.Destroyed && TopActivity == a)
				Resume(a);
		}

		static bool Covered(Activity a) => (externalFrom == a && PendingExternal != null) || permissionFrom == a;

		internal static void Finish(Activity a)
		{
			if (a.IsFinishing || a.state == Activity.State.Destroyed)
				return;
			a.IsFinishing = true;
			Post(() => {
				if (a.state == Activity.State.Destroyed)
					return;
				bool wasTop = TopActivity == a;
				if (a.state == Activity.State.Resumed)
					Pause(a);
				stack.Remove(a);
				if (a.caller != null && a.requestCode >= 0)
					a.caller.pendingResults.Add((a.requestCode, a.resultCode, a.resultData));
				var next = TopActivity;
				if (wasTop && next != null && !Covered(next))
					BringToFront(next);
				if (a.state == Activity.State.Started || a.state == Activity.State.Paused)
					Stop(a);
				Destroy(a);
				Show("activity: finish " + Name(a));
			});
		}

		internal static void CreateMenu(Activity a)
		{
			if (a.state == Activity.State.Destroyed || a.pendingSaved != null)
				return;
			var menu = new Menu(a);
			a.OptionsMenu = a.OnCreateOptionsMenu(menu) && a.OnPrepareOptionsMenu(menu) ? menu : null;
		}

		/// The system kills and restores the top activity: OnSaveInstanceState, OnDestroy, then a new instance gets the bundle
		/// (OnCreate, OnStart, OnRestoreInstanceState, OnResume; when hidden, only once it comes back to the front).
		public static void Recreate()
		{
			CheckUi();
			var a = TopActivity;
			if (a == null)
				return;
			bool visible = a.state == Activity.State.Resumed || a.state == Activity.State.Paused;
			if (a.state == Activity.State.Resumed) Pause(a);
			if (a.state == Activity.State.Paused || a.state == Activity.State.Started) Stop(a);
			var saved = new Bundle();
			if (a.pendingSaved != null) saved = a.pendingSaved;
			else a.DoSave(saved);
			Destroy(a);
			var n = (Activity)Activator.CreateInstance(a.GetType());
			n.Intent = a.Intent;
			n.caller = a.caller;
			n.requestCode = a.requestCode;
			n.pendingResults = a.pendingResults;
			stack[stack.IndexOf(a)] = n;
			foreach (var other in stack.Where(o => o.caller == a))
				other.caller = n;
			if (externalFrom == a) externalFrom = n;
			if (permissionFrom == a) permissionFrom = n;
			Show("activity: recreate " + Name(n));
			if (visible && !Covered(n)) {
				n.state = Activity.State.Created;
				n.DoCreate(saved);
				Start(n);
				n.DoRestore(saved);
				Resume(n);
			} else
				n.pendingSaved = saved;
		}

		/// The user presses back: closes a cancelable dialog, answers a waiting permission or outside app with no, or tells the top activity.
		public static void Back()
		{
			CheckUi();
			var dialog = ShowingDialog;
			if (dialog != null) {
				if (dialog.Cancelable) dialog.Cancel();
				return;
			}
			if (permissionFrom != null)
				AnswerPermission(false);
			else if (PendingExternal != null)
				AnswerResult(false, null);
			else
				TopActivity?.OnBackPressed();
		}

		/// Stand-in: the user selects a menu item of the top activity by id name ("home" = the toolbar's up button).
		public static bool ClickMenu(string idName)
		{
			CheckUi();
			var a = TopActivity ?? throw new InvalidOperationException("no activity");
			if (idName == "home") {
				a.OnOptionsItemSelected(new MenuItem(a, Android.Resource.Id.Home, "Up"));
				return true;
			}
			var item = a.OptionsMenu?.FindItem(ResourceId("Id", idName)) as MenuItem;
			if (item == null || !item.IsVisible || !item.IsEnabled)
				return false;
			if (!a.OnOptionsItemSelected(item) && item.ActionView != null)
				item.ExpandActionView();
			return true;
		}

		/// Stand-in: a finger moves from fromY to toY (x = 540) over durationMs: Down, Moves, Up through the top activity.
		public static void Swipe(float fromY, float toY, int durationMs = 150, float x = 540)
		{
			CheckUi();
			var a = TopActivity ?? throw new InvalidOperationException("no activity");
			long t0 = System.Environment.TickCount64;
			const int steps = 10;
			a.DispatchTouchEvent(MotionEvent.Obtain(t0, t0, MotionEventActions.Down, x, fromY, 0));
			for (int i = 1; i <= steps; i++)
				a.DispatchTouchEvent(MotionEvent.Obtain(t0, t0 + durationMs * i / steps, MotionEventActions.Move, x, fromY + (toY - fromY) * i / steps, 0));
			a.DispatchTouchEvent(MotionEvent.Obtain(t0, t0 + durationMs, MotionEventActions.Up, x, toY, 0));
		}

		// ---- outside apps ----
		/// The outside app's intent started for a result, waiting for AnswerResult; null when none waits.
		public static Intent PendingExternal { get; private set; }

		static string OutsideApp(Intent i)
		{
			switch (i?.Action) {
			case Intent.ActionView:
				var scheme = i.Data?.Scheme;
				return scheme == null ? null : scheme == "http" || scheme == "https" ? "browser" : scheme == "mailto" ? "mail" : scheme == "tel" ? "phone" : "viewer";
			case Intent.ActionSend: return i.Type == "message/rfc822" ? "mail" : "share";
			case Intent.ActionGetContent: return i.Type != null && i.Type.StartsWith("image/") ? "gallery" : "files";
			case global::Android.Provider.MediaStore.ActionImageCapture: return "camera";
			default: return null;
			}
		}

		/// An intent for something outside the app: shown as "intent: APP ACTION data=.. type=.. extras [chooser "TITLE"]"; for a result it waits.
		public static void StartExternal(Activity from, Intent intent, int requestCode)
		{
			bool chooser = intent.Action == Intent.ActionChooser;
			var target = chooser ? intent.GetParcelableExtra(Intent.ExtraIntent) as Intent : intent;
			var app = OutsideApp(target);
			if (app == null)
				throw new ActivityNotFoundException("No Activity found to handle " + intent);
			var title = chooser ? intent.GetStringExtra(Intent.ExtraTitle) : null;
			Show($"intent: {app} {target}{(title != null ? $" chooser \"{title}\"" : "")}{(requestCode >= 0 ? " (waiting for result)" : "")}");
			if (requestCode < 0 || from == null)
				return;
			PendingExternal = intent;
			externalTarget = target;
			externalFrom = from;
			externalCode = requestCode;
			Post(() => {
				if (PendingExternal != intent || externalFrom != from)
					return;
				if (from.state == Activity.State.Resumed) Pause(from);
				if (from.state == Activity.State.Paused) Stop(from);
			});
		}

		/// The user's answer to the waiting outside app. ok with a camera writes a real JPEG to its EXTRA_OUTPUT file;
		/// uri (a URI or a file path) is returned as the result's data.
		public static void AnswerResult(bool ok, string uri)
		{
			CheckUi();
			if (PendingExternal == null)
				throw new InvalidOperationException("No outside app is waiting for a result");
			var target = externalTarget;
			var from = externalFrom;
			PendingExternal = null;
			externalTarget = null;
			externalFrom = null;
			Intent data = null;
			if (ok && target.Action == global::Android.Provider.MediaStore.ActionImageCapture
				&& target.GetParcelableExtra(global::Android.Provider.MediaStore.ExtraOutput) is global::Android.Net.Uri output)
				global::Android.Graphics.BitmapFactory.WriteCameraPhoto(output.Path);
			if (ok && !string.IsNullOrEmpty(uri))
				data = new Intent().SetData(global::Android.Net.Uri.Parse(uri.StartsWith("/") ? "file://" + uri : uri));
			Show($"intent: result {(ok ? "ok" : "canceled")}{(data != null ? " " + data.Data : "")}");
			if (from.state == Activity.State.Destroyed || from.IsFinishing)
				return;
			from.pendingResults.Add((externalCode, ok ? Result.Ok : Result.Canceled, data));
			if (TopActivity == from && permissionFrom == null)
				BringToFront(from);
		}

		// ---- permissions ----
		static string PermissionsFile => Path.Combine(DataDir, "permissions.json");
		static HashSet<string> Allowed()
			=> File.Exists(PermissionsFile) ? new HashSet<string>(JsonSerializer.Deserialize<string[]>(File.ReadAllText(PermissionsFile))) : new HashSet<string>();

		/// Granted only when the manifest declares the permission and the user allowed it.
		public static Permission CheckPermission(string permission)
			=> DeclaredPermissions.Contains(permission) && Allowed().Contains(permission) ? Permission.Granted : Permission.Denied;

		/// The permissions the user is being asked for; null when none.
		public static string[] PendingPermissions => permissionAsked;

		internal static void RequestPermissions(Activity a, string[] permissions, int requestCode)
		{
			var ask = permissions.Where(p => DeclaredPermissions.Contains(p) && CheckPermission(p) != Permission.Granted).ToArray();
			if (ask.Length == 0 || permissionFrom != null) {
				var results = permissions.Select(CheckPermission).ToArray();
				Post(() => a.OnRequestPermissionsResult(requestCode, permissions, results));
				return;
			}
			permissionFrom = a;
			permissionCode = requestCode;
			permissionAsked = ask;
			permissionAll = permissions;
			Show($"permission: {Name(a)} asks for {string.Join(", ", ask)}");
			if (a.state == Activity.State.Resumed)
				Pause(a);
		}

		public static void AnswerPermission(bool grant)
		{
			CheckUi();
			var a = permissionFrom ?? throw new InvalidOperationException("No permission request is waiting");
			if (grant) {
				var allowed = Allowed();
				allowed.UnionWith(permissionAsked);
				File.WriteAllText(PermissionsFile, JsonSerializer.Serialize(allowed.OrderBy(p => p).ToArray()));
			}
			Show($"permission: {(grant ? "granted" : "denied")} {string.Join(", ", permissionAsked)}");
			var all = permissionAll;
			permissionFrom = null;
			permissionAsked = permissionAll = null;
			if (a.state == Activity.State.Destroyed)
				return;
			var results = all.Select(CheckPermission).ToArray();
			if (a.pendingSaved != null || a.state == Activity.State.Stopped) {
				BringToFront(a, () => a.OnRequestPermissionsResult(permissionCode, all, results));
				return;
			}
			a.OnRequestPermissionsResult(permissionCode, all, results);
			if (a.state == Activity.State.Paused && TopActivity == a && !Covered(a))
				Resume(a);
		}

		// ---- broadcasts and the network ----
		/// The phone's network; turning it on or off sends ConnectivityManager.ConnectivityAction to registered receivers.
		public static bool NetworkOn
		{
			get => networkOn;
			set {
				if (networkOn == value)
					return;
				networkOn = value;
				SendBroadcast(ConnectivityIntent());
			}
		}

		static Intent ConnectivityIntent()
			=> new Intent(global::Android.Net.ConnectivityManager.ConnectivityAction).PutExtra(global::Android.Net.ConnectivityManager.ExtraNoConnectivity, !networkOn);

		internal static Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, Context context)
		{
			lock (receivers)
				receivers.Add((receiver, filter, context));
			if (!filter.HasAction(global::Android.Net.ConnectivityManager.ConnectivityAction))
				return null;
			var sticky = ConnectivityIntent();
			Post(() => {
				lock (receivers)
					if (!receivers.Any(r => r.receiver == receiver))
						return;
				receiver.OnReceive(context, sticky);
			});
			return sticky;
		}

		internal static void UnregisterReceiver(BroadcastReceiver receiver)
		{
			lock (receivers)
				if (receivers.RemoveAll(r => r.receiver == receiver) == 0)
					global::Android.Util.Log.W(TAG, "Receiver not registered: " + receiver.GetType().Name);
		}

		internal static void SendBroadcast(Intent intent)
		{
			List<(BroadcastReceiver receiver, IntentFilter filter, Context context)> targets;
			lock (receivers)
				targets = receivers.Where(r => r.filter.HasAction(intent.Action)).ToList();
			foreach (var t in targets)
				Post(() => {
					lock (receivers)
						if (!receivers.Contains(t))
							return;
					t.receiver.OnReceive(t.context, intent);
				});
		}
	}
}
