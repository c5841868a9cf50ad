// Stand-in for Android.Content, Android.Net and Android.OS: contexts, intents, preferences, URIs, bundles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
	public enum FileCreationMode { Private = 0, WorldReadable = 1, WorldWriteable = 2, MultiProcess = 4, Append = 32768 }

	[Flags]
	public enum ActivityFlags
	{
		GrantReadUriPermission = 0x1, ClearTask = 0x8000, ReorderToFront = 0x20000, NoUserAction = 0x40000,
		ClearTop = 0x4000000, NewTask = 0x10000000, SingleTop = 0x20000000, NoHistory = 0x40000000,
	}

	public class ActivityNotFoundException : Java.Lang.RuntimeException { public ActivityNotFoundException(string message) : base(message) { } }

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}

	public class Context : Java.Lang.Object
	{
		public const string ConnectivityService = "connectivity";
		public const string DownloadService = "download";
		public const string LayoutInflaterService = "layout_inflater";

		static Java.IO.File DataSubDir(string name)
		{
			var path = Path.Combine(Platform.DataDir, name);
			Directory.CreateDirectory(path);
			return new Java.IO.File(path);
		}
		public virtual Java.IO.File FilesDir => DataSubDir("files");
		public virtual Java.IO.File CacheDir => DataSubDir("cache");
		public virtual Java.IO.File GetDir(string name, FileCreationMode mode) => DataSubDir("app_" + name);
		public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
			=> Platform.Single("prefs:" + name, () => new SharedPreferences(name));
		public virtual Java.Lang.Object GetSystemService(string name)
		{
			switch (name) {
			case ConnectivityService: return Platform.Single(name, () => new Android.Net.ConnectivityManager());
			case DownloadService: return Platform.Single(name, () => new Android.App.DownloadManager());
			case LayoutInflaterService: return Android.Views.LayoutInflater.From(this);
			// Any other name gives null, including services that Android itself provides, such as
			// notifications.
			default: return null;
			}
		}
		public virtual Res.Resources Resources => Platform.Single("resources", () => new Res.Resources());
		public virtual Res.AssetManager Assets => Platform.Single("assets", () => new Res.AssetManager());
		public virtual ContentResolver ContentResolver => Platform.Single("resolver", () => new ContentResolver());
		public virtual string PackageName => Platform.PackageName;
		public virtual Context ApplicationContext => Android.App.Application.Context;
		public virtual void StartActivity(Intent intent) => Platform.StartActivity(this, intent, -1);
		public void StartActivity(Type type) => StartActivity(new Intent(this, type));
		public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Platform.RegisterReceiver(receiver, filter, this);
		public virtual void UnregisterReceiver(BroadcastReceiver receiver) => Platform.UnregisterReceiver(receiver);
		public virtual void SendBroadcast(Intent intent) => Platform.SendBroadcast(intent);
		public string GetString(int resId) => Resources.GetString(resId);
		public string GetString(int resId, params Java.Lang.Object[] formatArgs) => Resources.GetString(resId, formatArgs);
	}

	public class ContentResolver : Java.Lang.Object
	{
		public Stream OpenInputStream(Android.Net.Uri uri)
		{
			if (uri == null)
				throw new ArgumentNullException(nameof(uri));
			// Only existing files under file URIs open here; content URIs, which Android resolves
			// through content providers, always throw.
			if (uri.Scheme == "file" && File.Exists(uri.Path))
				return File.OpenRead(uri.Path);
			throw new Java.IO.FileNotFoundException("No content provider: " + uri);
		}
	}

	public class Intent : Java.Lang.Object, IParcelable
	{
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		public const string ActionChooser = "android.intent.action.CHOOSER";
		public const string CategoryOpenable = "android.intent.category.OPENABLE";
		public const string CategoryLauncher = "android.intent.category.LAUNCHER";
		public const string CategoryDefault = "android.intent.category.DEFAULT";
		public const string ExtraEmail = "android.intent.extra.EMAIL";
		public const string ExtraSubject = "android.intent.extra.SUBJECT";
		public const string ExtraText = "android.intent.extra.TEXT";
		public const string ExtraStream = "android.intent.extra.STREAM";
		public const string ExtraIntent = "android.intent.extra.INTENT";
		public const string ExtraTitle = "android.intent.extra.TITLE";
		public const string ExtraAllowMultiple = "android.intent.extra.ALLOW_MULTIPLE";
		public const string ExtraMimeTypes = "android.intent.extra.MIME_TYPES";

		Bundle extras;
		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
		public Intent(Context packageContext, System.Type type) { Component = type; }
		public Intent(Intent o)
		{
			Action = o.Action; Data = o.Data; Type = o.Type; Flags = o.Flags; Component = o.Component;
			Categories = new List<string>(o.Categories);
			if (o.extras != null)
				(extras = new Bundle()).PutAll(o.extras);
		}

		public string Action { get; set; }
		public Android.Net.Uri Data { get; set; }
		public string Type { get; set; }
		public ActivityFlags Flags { get; set; }
		public ICollection<string> Categories { get; private set; } = new List<string>();
		/// The app's activity class this intent names (Intent(Context, Type)); null for an intent to another app.
		public System.Type Component { get; set; }
		public Bundle Extras => extras;
		Bundle Ext => extras ?? (extras = new Bundle());

		public Intent SetAction(string action) { Action = action; return this; }
		public Intent SetData(Android.Net.Uri data) { Data = data; Type = null; return this; }
		public Intent SetType(string type) { Type = type; Data = null; return this; }
		public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
		public Intent SetClass(Context packageContext, System.Type type) { Component = type; return this; }
		public Intent AddCategory(string category) { Categories.Add(category); return this; }
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }

		public Intent PutExtra(string name, string value) { Ext.PutString(name, value); return this; }
		public Intent PutExtra(string name, bool value) { Ext.PutBoolean(name, value); return this; }
		public Intent PutExtra(string name, int value) { Ext.PutInt(name, value); return this; }
		public Intent PutExtra(string name, long value) { Ext.PutLong(name, value); return this; }
		public Intent PutExtra(string name, string[] value) { Ext.PutStringArray(name, value); return this; }
		public Intent PutExtra(string name, IParcelable value) { Ext.PutParcelable(name, value); return this; }
		public Intent PutExtras(Bundle extras) { Ext.PutAll(extras); return this; }
		public bool HasExtra(string name) => extras != null && extras.ContainsKey(name);
		public string GetStringExtra(string name) => extras?.GetString(name);
		public int GetIntExtra(string name, int defaultValue) => extras == null ? defaultValue : extras.GetInt(name, defaultValue);
		public long GetLongExtra(string name, long defaultValue) => extras == null ? defaultValue : extras.GetLong(name, defaultValue);
		public bool GetBooleanExtra(string name, bool defaultValue) => extras == null ? defaultValue : extras.GetBoolean(name, defaultValue);
		public string[] GetStringArrayExtra(string name) => extras?.GetStringArray(name);
		public Java.Lang.Object GetParcelableExtra(string name) => extras?.GetParcelable(name);

		public static Intent CreateChooser(Intent target, string title)
		{
			var i = new Intent(ActionChooser);
			i.Ext.PutParcelable(ExtraIntent, target);
			if (title != null)
				i.Ext.PutString(ExtraTitle, title);
			return i;
		}
		public static Intent CreateChooser(Intent target, Java.Lang.ICharSequence title) => CreateChooser(target, title?.ToString());

		public override string ToString()
		{
			var parts = new List<string> { Component?.Name ?? Action ?? "(no action)" };
			if (Data != null) parts.Add("data=" + Data);
			if (Type != null) parts.Add("type=" + Type);
			if (extras != null)
				foreach (var k in extras.KeySet())
					parts.Add(k + "=" + Bundle.Describe(extras.Get(k)));
			return string.Join(" ", parts);
		}
	}

	public class IntentFilter : Java.Lang.Object
	{
		readonly List<string> actions = new List<string>();
		public IntentFilter() { }
		public IntentFilter(string action) { AddAction(action); }
		public void AddAction(string action) => actions.Add(action);
		public bool HasAction(string action) => actions.Contains(action);
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	public interface ISharedPreferences : IJavaObject
	{
		IDictionary<string, object> All { get; }
		bool Contains(string key);
		bool GetBoolean(string key, bool defValue);
		string GetString(string key, string defValue);
		int GetInt(string key, int defValue);
		long GetLong(string key, long defValue);
		float GetFloat(string key, float defValue);
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor : IJavaObject
	{
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor PutLong(string key, long value);
		ISharedPreferencesEditor PutFloat(string key, float value);
		ISharedPreferencesEditor Remove(string key);
		ISharedPreferencesEditor Clear();
		bool Commit();
		void Apply();
	}

	/// Preferences kept as JSON in DataDir/shared_prefs/NAME.json.
	sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
	{
		readonly string path;
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public SharedPreferences(string name)
		{
			// Preferences are kept as JSON in a .json file here, while Android keeps them as XML
			// in shared_prefs/NAME.xml.
			path = Path.Combine(Platform.DataDir, "shared_prefs", name + ".json");
			if (!File.Exists(path))
				return;
			using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
				foreach (var p in doc.RootElement.EnumerateObject())
					values[p.Name] = p.Value.ValueKind switch {
						JsonValueKind.True => true,
						JsonValueKind.False => false,
						JsonValueKind.String => p.Value.GetString(),
						JsonValueKind.Number => p.Value.TryGetInt32(out var i) ? i : p.Value.TryGetInt64(out var l) ? (object)l : (float)p.Value.GetDouble(),
						_ => null,
					};
		}

		T Get<T>(string key, T def)
		{
			lock (values)
				return values.TryGetValue(key, out var v) && v != null ? (T)Convert.ChangeType(v, typeof(T)) : def;
		}
		public IDictionary<string, object> All { get { lock (values) return new Dictionary<string, object>(values); } }
		public bool Contains(string key) { lock (values) return values.ContainsKey(key); }
		public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
		public string GetString(string key, string defValue) => Get(key, defValue);
		public int GetInt(string key, int defValue) => Get(key, defValue);
		public long GetLong(string key, long defValue) => Get(key, defValue);
		public float GetFloat(string key, float defValue) => Get(key, defValue);
		public ISharedPreferencesEditor Edit() => new Editor(this);

		void Apply(List<(string key, object value, bool remove)> changes, bool clear)
		{
			lock (values) {
				if (clear)
					values.Clear();
				foreach (var c in changes)
					if (c.remove) values.Remove(c.key);
					else values[c.key] = c.value;
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, JsonSerializer.Serialize(values));
			}
		}

		sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			readonly SharedPreferences prefs;
			readonly List<(string, object, bool)> changes = new List<(string, object, bool)>();
			bool clear;
			public Editor(SharedPreferences prefs) { this.prefs = prefs; }
			ISharedPreferencesEditor Put(string key, object value) { changes.Add((key, value, false)); return this; }
			public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
			public ISharedPreferencesEditor PutString(string key, string value) => value == null ? Remove(key) : Put(key, value);
			public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
			public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
			public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
			public ISharedPreferencesEditor Remove(string key) { changes.Add((key, null, true)); return this; }
			public ISharedPreferencesEditor Clear() { clear = true; return this; }
			public bool Commit() { prefs.Apply(changes, clear); return true; }
			/// <summary>
			/// This writes the file before returning, as Commit does; Android's apply updates
			/// memory at once and writes to disk in the background.
			/// </summary>
			public void Apply() => Commit();
		}
	}
}

namespace Android.Content.Res
{
	public class Resources : Java.Lang.Object
	{
		public class NotFoundException : Java.Lang.RuntimeException { public NotFoundException(string message) : base(message) { } }
		public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
		public string GetString(int id) => Platform.GetString(id, null);
		public string GetString(int id, params Java.Lang.Object[] formatArgs) => Platform.GetString(id, formatArgs);
		public string GetResourceEntryName(int resid)
			=> new[] { "Id", "Drawable", "String", "Layout", "Menu" }.Select(k => Platform.ResourceName(k, resid)).FirstOrDefault(n => n != null)
				?? throw new NotFoundException($"Unable to find resource ID #0x{resid:x}");
	}

	/// Files of the app's Assets/ folder.
	public class AssetManager : Java.Lang.Object
	{
		static string Full(string name) => Path.Combine(Platform.AppDir, "Assets", name ?? "");
		public Stream Open(string fileName)
		{
			var path = Full(fileName);
			if (string.IsNullOrEmpty(fileName) || !File.Exists(path))
				throw new Java.IO.FileNotFoundException(fileName);
			return File.OpenRead(path);
		}
		public string[] List(string path)
		{
			var dir = Full(path);
			return Directory.Exists(dir) ? Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray() : new string[0];
		}
	}
}

namespace Android.Net
{
	public class Uri : Java.Lang.Object, IParcelable
	{
		readonly string text;
		Uri(string text)
		{
			this.text = text;
			string rest = text;
			int colon = text.IndexOf(':');
			int stop = text.IndexOfAny(new[] { '/', '?', '#' });
			if (colon > 0 && (stop < 0 || colon < stop)) {
				Scheme = text.Substring(0, colon);
				rest = text.Substring(colon + 1);
			}
			int hash = rest.IndexOf('#');
			if (hash >= 0) { Fragment = System.Uri.UnescapeDataString(rest.Substring(hash + 1)); rest = rest.Substring(0, hash); }
			int q = rest.IndexOf('?');
			if (q >= 0) { EncodedQuery = rest.Substring(q + 1); rest = rest.Substring(0, q); }
			if (rest.StartsWith("//")) {
				int slash = rest.IndexOf('/', 2);
				var authority = slash < 0 ? rest.Substring(2) : rest.Substring(2, slash - 2);
				rest = slash < 0 ? "" : rest.Substring(slash);
				int at = authority.LastIndexOf('@');
				var hostPort = at >= 0 ? authority.Substring(at + 1) : authority;
				int pc = hostPort.LastIndexOf(':');
				if (pc >= 0 && int.TryParse(hostPort.Substring(pc + 1), out var port)) { Port = port; hostPort = hostPort.Substring(0, pc); }
				Host = hostPort.Length == 0 ? null : hostPort;
			}
			EncodedPath = rest;
		}
		public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));
		public static Uri FromFile(Java.IO.File file) => new Uri("file://" + string.Join("/", file.AbsolutePath.Split('/').Select(System.Uri.EscapeDataString)));
		public string Scheme { get; }
		public string Host { get; }
		public int Port { get; } = -1;
		public string EncodedPath { get; }
		public string Path => EncodedPath == null ? null : System.Uri.UnescapeDataString(EncodedPath);
		public string EncodedQuery { get; }
		public string Query => EncodedQuery == null ? null : System.Uri.UnescapeDataString(EncodedQuery);
		public string Fragment { get; }
		public string LastPathSegment => Path?.Split('/').LastOrDefault(s => s.Length > 0);
		public string GetQueryParameter(string key)
		{
			if (EncodedQuery == null)
				return null;
			foreach (var pair in EncodedQuery.Split('&')) {
				int eq = pair.IndexOf('=');
				var k = System.Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
				if (k == key)
					return eq < 0 ? "" : System.Uri.UnescapeDataString(pair.Substring(eq + 1));
			}
			return null;
		}
		public override string ToString() => text;
		public override bool Equals(object obj) => obj is Uri u && u.text == text;
		public override int GetHashCode() => text.GetHashCode();
	}

	public class NetworkInfo : Java.Lang.Object
	{
		/// <summary>
		/// These are fixed values, so every NetworkInfo reports a connected Wi-Fi network; a
		/// network that is off shows only as a null ActiveNetworkInfo.
		/// </summary>
		public bool IsConnected => true;
		public bool IsConnectedOrConnecting => true;
		public bool IsAvailable => true;
		public string TypeName => "WIFI";
	}

	public class ConnectivityManager : Java.Lang.Object
	{
		public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";
		public const string ExtraNoConnectivity = "noConnectivity";
		/// The phone's active network; null while the network is off.
		public NetworkInfo ActiveNetworkInfo => Platform.NetworkOn ? new NetworkInfo() : null;
	}
}

namespace Android.OS
{
	public interface IParcelable : IJavaObject { }

	public class Bundle : Java.Lang.Object, IParcelable
	{
		readonly Dictionary<string, object> map = new Dictionary<string, object>();
		public Bundle() { }
		public Bundle(Bundle b) { PutAll(b); }
		T Get<T>(string key, T def) => map.TryGetValue(key, out var v) && v is T t ? t : def;
		internal object Get(string key) => map.TryGetValue(key, out var v) ? v : null;
		public string GetString(string key) => Get<string>(key, null);
		public string GetString(string key, string defaultValue) => Get(key, defaultValue);
		public int GetInt(string key) => Get(key, 0);
		public int GetInt(string key, int defaultValue) => Get(key, defaultValue);
		public long GetLong(string key) => Get(key, 0L);
		public long GetLong(string key, long defaultValue) => Get(key, defaultValue);
		public bool GetBoolean(string key) => Get(key, false);
		public bool GetBoolean(string key, bool defaultValue) => Get(key, defaultValue);
		public string[] GetStringArray(string key) => Get<string[]>(key, null);
		public Java.Lang.Object GetParcelable(string key) => Get<Java.Lang.Object>(key, null);
		public void PutString(string key, string value) => map[key] = value;
		public void PutInt(string key, int value) => map[key] = value;
		public void PutLong(string key, long value) => map[key] = value;
		public void PutBoolean(string key, bool value) => map[key] = value;
		public void PutStringArray(string key, string[] value) => map[key] = value;
		public void PutParcelable(string key, IParcelable value) => map[key] = value;
		public void PutAll(Bundle bundle) { foreach (var kv in bundle.map) map[kv.Key] = kv.Value; }
		public bool ContainsKey(string key) => map.ContainsKey(key);
		public void Remove(string key) => map.Remove(key);
		public void Clear() => map.Clear();
		public bool IsEmpty => map.Count == 0;
		public int Size() => map.Count;
		public ICollection<string> KeySet() => map.Keys.ToList();
		internal static string Describe(object v) => v is string[] a ? "[" + string.Join(",", a) + "]" : v?.ToString() ?? "null";
		public override string ToString() => "Bundle[{" + string.Join(", ", map.Select(kv => kv.Key + "=" + Describe(kv.Value))) + "}]";
	}

	public enum BuildVersionCodes
	{
		Base = 1, Kitkat = 19, Lollipop = 21, M = 23, N = 24, O = 26, OMr1 = 27, P = 28, Q = 29, R = 30,
	}

	public static class Build
	{
		/// <summary>
		/// Every run reports this fixed device and API level P (28, release 9), whatever machine it
		/// runs on.
		/// </summary>
		public static string Model => "StandIn Phone";
		public static string Manufacturer => "StandIn";
		public static class VERSION
		{
			public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
			public static string Release => "9";
		}
	}

	public static class StrictMode
	{
		static VmPolicy vmPolicy = new VmPolicy();
		/// <summary>
		/// The policy is only stored; nothing is checked or reported, unlike Android's StrictMode.
		/// </summary>
		public static void SetVmPolicy(VmPolicy policy) => vmPolicy = policy;
		public static VmPolicy GetVmPolicy() => vmPolicy;
		public sealed class VmPolicy : Java.Lang.Object
		{
			public sealed class Builder : Java.Lang.Object
			{
				public VmPolicy Build() => new VmPolicy();
			}
		}
	}

	public static class Environment
	{
		public const string DirectoryPictures = "Pictures";
		public const string DirectoryDownloads = "Download";
		public const string DirectoryDcim = "DCIM";
		public const string MediaMounted = "mounted";
		/// <summary>
		/// Storage always reports as mounted, and "external" storage is the same phone data folder
		/// that Context uses.
		/// </summary>
		public static string ExternalStorageState => MediaMounted;
		public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Platform.DataDir);
		public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(System.IO.Path.Combine(Platform.DataDir, type));
	}

	public class Looper : Java.Lang.Object
	{
		public static Looper MainLooper { get; } = new Looper();
		public static Looper MyLooper() => Platform.IsUiThread ? MainLooper : null;
	}

	public class Handler : Java.Lang.Object
	{
		readonly Action<Message> callback;
		public Handler() { }
		/// <summary>
		/// The looper is ignored, so Post, PostDelayed and SendMessage all go through
		/// Platform.Post; Android queues them on the given looper's thread.
		/// </summary>
		public Handler(Looper looper) { }
		public Handler(Action<Message> handler) { callback = handler; }
		public bool Post(Action action) { Platform.Post(action); return true; }
		public bool PostDelayed(Action action, long delayMillis) { Platform.PostDelayed(action, delayMillis); return true; }
		public bool SendMessage(Message msg) { msg.Target = this; Platform.Post(() => DispatchMessage(msg)); return true; }
		public virtual void DispatchMessage(Message msg)
		{
			if (callback != null) callback(msg);
			else HandleMessage(msg);
		}
		public virtual void HandleMessage(Message msg) { }
	}

	public sealed class Message : Java.Lang.Object, IParcelable
	{
		public int What { get; set; }
		public Java.Lang.Object Obj { get; set; }
		public Handler Target { get; set; }
		public Bundle Data { get; set; } = new Bundle();
		public static Message Obtain() => new Message();
		public static Message Obtain(Handler h) => new Message { Target = h };
		public static Message Obtain(Handler h, int what, Java.Lang.Object obj) => new Message { Target = h, What = what, Obj = obj };
		public void SendToTarget()
		{
			// Android throws NullPointerException here; this stub throws IllegalStateException
			// instead.
			if (Target == null)
				throw new Java.Lang.IllegalStateException("Message has no target");
			Target.SendMessage(this);
		}
	}
}
