// Stand-in for Mono.Android's runtime (Android.Runtime, Android.Util) and the host that runs the app: one UI thread, resources, shown lines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Android.Runtime
{
	public interface IJavaObject : IDisposable { IntPtr Handle { get; } }

	public static class Extensions
	{
		/// <summary>
		/// A plain managed cast: an object whose C# type does not implement TResult throws
		/// InvalidCastException here, where Mono.Android checks the Java type and can return a new
		/// wrapper.
		/// </summary>
		public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject
			=> instance == null ? null : (TResult)(object)instance;
	}

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
	public sealed class GeneratedEnumAttribute : Attribute { }

	public static class ResourceIdManager
	{
		public static void UpdateIdValues()
		{
			if (Platform.idValuesUpdated || Platform.AppResource == null)
				return;
			Platform.idValuesUpdated = true;
			Platform.AppResource.GetMethod("UpdateIdValues", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
		}
	}

	/// The UI thread's queue: posted work in order, delayed work when due.
	sealed class MessageQueue
	{
		readonly List<(long due, long seq, Action action)> items = new List<(long, long, Action)>();
		readonly AutoResetEvent signal = new AutoResetEvent(false);
		readonly Stopwatch clock = Stopwatch.StartNew();
		long seq;

		public void Post(Action action, long delayMs = 0)
		{
			lock (items)
				items.Add((clock.ElapsedMilliseconds + Math.Max(0, delayMs), seq++, action));
			signal.Set();
		}

		public bool RunOne()
		{
			Action action = null;
			lock (items) {
				long now = clock.ElapsedMilliseconds;
				int best = -1;
				for (int i = 0; i < items.Count; i++)
					if (items[i].due <= now && (best < 0 || items[i].due < items[best].due || (items[i].due == items[best].due && items[i].seq < items[best].seq)))
						best = i;
				if (best < 0)
					return false;
				action = items[best].action;
				items.RemoveAt(best);
			}
			try {
				action();
			} catch (Exception e) {
				// The exception is recorded and the loop keeps running, whereas on Android an
				// uncaught exception on the main thread ends the process.
				Platform.Crash(e);
			}
			return true;
		}

		public void WaitForWork(int ms) => signal.WaitOne(Math.Max(1, ms));
	}

	sealed class LooperContext : SynchronizationContext
	{
		readonly MessageQueue queue;
		public LooperContext(MessageQueue queue) { this.queue = queue; }
		public override void Post(SendOrPostCallback d, object state) => queue.Post(() => d(state));
		public override void Send(SendOrPostCallback d, object state)
		{
			if (Platform.IsUiThread) {
				d(state);
				return;
			}
			using (var done = new ManualResetEventSlim())
			{
				queue.Post(() => { try { d(state); } finally { done.Set(); } });
				done.Wait();
			}
		}
		public override SynchronizationContext CreateCopy() => this;
	}

	/// The host: boots the app, runs its UI thread and shows what the phone shows.
	public static partial class Platform
	{
		const string TAG = "Platform";
		public static Assembly AppAssembly { get; private set; }
		public static string AppDir { get; private set; }
		public static string DataDir { get; private set; }
		public static Type AppResource { get; private set; }
		public static Action<string> Out = Console.WriteLine;
		/// What the phone has shown since Boot: a copy, as other threads may show more meanwhile.
		public static List<string> Shown { get { lock (showLock) return new List<string>(shown); } }
		static List<string> shown = new List<string>();
		/// Exceptions that escaped posted work (a crash on a phone); also shown as "log: E/AndroidRuntime ...".
		public static List<Exception> Errors { get; private set; } = new List<Exception>();
		/// Raised by Boot after the platform's own state is reset: other stand-ins reset theirs here.
		public static event Action Resetting;
		public static int Generation { get; private set; }

		/// The boot whose work this is: it flows with the work (threads, timers, continuations) as a process's does.
		static readonly AsyncLocal<int> bootOfWork = new AsyncLocal<int>();
		/// Work a phone started before the latest Boot: its process is gone, so what it posts, shows or counts is dropped.
		internal static bool IsStale => bootOfWork.Value != 0 && bootOfWork.Value != Generation;
		static MessageQueue queue = new MessageQueue();
		static Thread uiThread;
		static int inFlight;
		static readonly object showLock = new object();
		internal static bool idValuesUpdated;

		public static void Boot(Assembly appAssembly, string appDir, string dataDir)
		{
			Generation++;
			bootOfWork.Value = Generation;
			AppAssembly = appAssembly;
			AppDir = Path.GetFullPath(appDir);
			DataDir = Path.GetFullPath(dataDir);
			Directory.CreateDirectory(DataDir);
			AppResource = appAssembly?.GetTypes().Where(t => t.Name == "Resource" && t.GetNestedType("Id") != null)
				.OrderBy(t => t.Namespace?.Length ?? 0).FirstOrDefault();
			lock (showLock) {
				shown = new List<string>();
				Errors = new List<Exception>();
			}
			queue = new MessageQueue();
			uiThread = Thread.CurrentThread;
			SynchronizationContext.SetSynchronizationContext(new LooperContext(queue));
			inFlight = 0;
			idValuesUpdated = false;
			resNames = null;
			strings = null;
			manifest = null;
			networkOn = true;
			ResetApp();
			global::Android.App.Application.Reset();
			global::Android.Views.LayoutInflater.Reset();
			Resetting?.Invoke();
		}

		// ---- the UI thread ----
		public static bool IsUiThread => Thread.CurrentThread == uiThread;
		public static void Post(Action a) => PostDelayed(a, 0);
		public static void PostDelayed(Action a, long delayMs)
		{
			if (!IsStale)
				queue.Post(a, delayMs);
		}
		public static void BeginWork()
		{
			if (!IsStale)
				Interlocked.Increment(ref inFlight);
		}
		public static void EndWork()
		{
			if (!IsStale)
				Interlocked.Decrement(ref inFlight);
		}

		static void CheckUi()
		{
			if (!IsUiThread)
				throw new InvalidOperationException("Pump/Wait must run on the UI thread (the thread that called Platform.Boot)");
		}

		public static void Pump(int quietMs = 300, int maxMs = 15000)
		{
			CheckUi();
			var sw = Stopwatch.StartNew();
			long last = 0;
			while (sw.ElapsedMilliseconds < maxMs) {
				if (queue.RunOne()) {
					last = sw.ElapsedMilliseconds;
					continue;
				}
				if (Volatile.Read(ref inFlight) > 0)
					last = sw.ElapsedMilliseconds;
				else if (sw.ElapsedMilliseconds - last >= quietMs)
					return;
				queue.WaitForWork(10);
			}
		}

		public static bool PumpUntil(Func<bool> cond, int maxMs = 30000)
		{
			CheckUi();
			var sw = Stopwatch.StartNew();
			while (!cond()) {
				if (sw.ElapsedMilliseconds >= maxMs)
					return false;
				if (!queue.RunOne())
					queue.WaitForWork(10);
			}
			return true;
		}

		public static void Wait(int ms)
		{
			CheckUi();
			var sw = Stopwatch.StartNew();
			while (sw.ElapsedMilliseconds < ms)
				if (!queue.RunOne())
					queue.WaitForWork((int)Math.Min(10, ms - sw.ElapsedMilliseconds));
		}

		internal static void Crash(Exception e)
		{
			lock (showLock)
				Errors.Add(e);
			Show("log: E/AndroidRuntime FATAL EXCEPTION: " + e);
		}

		// ---- what the phone shows ----
		public static void Show(string line)
		{
			if (IsStale)
				return;
			lock (showLock) {
				shown.Add(line);
				Out?.Invoke(line);
			}
		}

		public static void Toast(string text) => Show("toast: " + text);

		// ---- resources ----
		static Dictionary<(string, int), string> resNames;
		static Dictionary<(string, string), int> resIds;
		static Dictionary<string, string> strings;
		static XDocument manifest;
		internal static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

		static void LoadResourceTables()
		{
			if (resNames != null)
				return;
			var names = new Dictionary<(string, int), string>();
			var ids = new Dictionary<(string, string), int>();
			foreach (var root in new[] { AppResource, typeof(global::Android.Resource) }) {
				if (root == null)
					continue;
				foreach (var kind in root.GetNestedTypes())
					foreach (var f in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int))) {
						int value = (int)f.GetValue(null);
						names.TryAdd((kind.Name, value), f.Name);
						ids.TryAdd((kind.Name, f.Name), value);
					}
			}
			resIds = ids;
			resNames = names;
		}

		/// "Id"/"Drawable"/"String"/"Layout"/"Menu" and an id -> its name (the app's, then the platform's own); null when unknown.
		public static string ResourceName(string kind, int id)
		{
			LoadResourceTables();
			return resNames.TryGetValue((kind, id), out var n) ? n : null;
		}

		/// The reverse of ResourceName; 0 when unknown.
		public static int ResourceId(string kind, string name)
		{
			LoadResourceTables();
			return name != null && resIds.TryGetValue((kind, name), out var id) ? id : 0;
		}

		/// The file of a resource, e.g. ("layout", "Main") -> AppDir/Resources/layout/Main.xml (case-insensitive); null when absent.
		public static string ResourceFile(string folder, string name)
		{
			var dir = Path.Combine(AppDir ?? "", "Resources", folder);
			if (name == null || !Directory.Exists(dir))
				return null;
			return Directory.GetFiles(dir, "*.xml").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
		}

		static readonly Dictionary<string, string> platformStrings = new Dictionary<string, string> {
			["Ok"] = "OK", ["Cancel"] = "Cancel", ["Yes"] = "Yes", ["No"] = "No",
		};

		internal static string GetString(int id, object[] args)
		{
			if (strings == null) {
				var map = new Dictionary<string, string>();
				var dir = Path.Combine(AppDir ?? "", "Resources", "values");
				if (Directory.Exists(dir))
					foreach (var file in Directory.GetFiles(dir, "*.xml"))
						foreach (var e in XDocument.Load(file).Root.Elements("string"))
							map[(string)e.Attribute("name")] = UnescapeString(e.Value);
				strings = map;
			}
			var name = ResourceName("String", id);
			string text = null;
			if (name == null || !(strings.TryGetValue(name, out text) || platformStrings.TryGetValue(name, out text)))
				throw new global::Android.Content.Res.Resources.NotFoundException($"String resource ID #0x{id:x}");
			return args == null || args.Length == 0 ? text : FormatString(text, args);
		}

		static string UnescapeString(string s)
		{
			s = s.Trim();
			if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
				s = s.Substring(1, s.Length - 2);
			return Regex.Replace(s, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
		}

		/// Java's String.format for the forms resources use: %s %d %f %% and positional %1$s.
		public static string FormatString(string format, object[] args)
		{
			int next = 0;
			// Forms outside the pattern, such as %x or a width like %5d, and an index past the
			// arguments are left as written, where Java's String.format formats the former and
			// throws for the latter.
			return Regex.Replace(format, @"%(?:(\d+)\$)?(?:\.(\d+))?([sdf%])", m => {
				if (m.Groups[3].Value == "%")
					return "%";
				int i = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : next++;
				if (i < 0 || i >= args.Length)
					return m.Value;
				object a = args[i] is Java.Lang.Object jo && jo.Boxed != null && !(jo is Java.Lang.String) ? jo.Boxed : args[i];
				if (m.Groups[3].Value == "f" && a is IConvertible c)
					return c.ToDouble(CultureInfo.InvariantCulture).ToString("F" + (m.Groups[2].Success ? m.Groups[2].Value : "6"), CultureInfo.InvariantCulture);
				return Convert.ToString(a, CultureInfo.InvariantCulture) ?? "null";
			});
		}

		internal static XDocument Manifest
		{
			get {
				if (manifest == null) {
					var path = Path.Combine(AppDir ?? "", "Properties", "AndroidManifest.xml");
					manifest = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("manifest"));
				}
				return manifest;
			}
		}

		public static string PackageName => (string)Manifest.Root.Attribute("package") ?? "com.example.app";

		/// The permissions the manifest declares with uses-permission.
		public static IEnumerable<string> DeclaredPermissions
			=> Manifest.Root.Elements("uses-permission").Select(e => (string)e.Attribute(AndroidNs + "name")).Where(n => n != null);
	}
}

namespace Android.Util
{
	using Android.Runtime;

	public static class Log
	{
		/// <summary>
		/// Returns 0 here; Android's Log methods return the number of bytes written.
		/// </summary>
		static int Write(char level, string tag, string msg)
		{
			Platform.Show($"log: {level}/{tag} {msg}");
			return 0;
		}
		public static int V(string tag, string msg) => Write('V', tag, msg);
		public static int D(string tag, string msg) => Write('D', tag, msg);
		public static int I(string tag, string msg) => Write('I', tag, msg);
		public static int W(string tag, string msg) => Write('W', tag, msg);
		public static int E(string tag, string msg) => Write('E', tag, msg);
	}

	public interface IAttributeSet
	{
		int AttributeCount { get; }
		string GetAttributeName(int index);
		string GetAttributeValue(int index);
		string GetAttributeValue(string namespaceUri, string name);
	}

	public enum DisplayMetricsDensity { Low = 120, Medium = 160, Default = 160, High = 240, Xhigh = 320, Xxhigh = 480, Xxxhigh = 640 }

	public class DisplayMetrics : Java.Lang.Object
	{
		/// <summary>
		/// These values are fixed here, while Android fills them from the device's display.
		/// </summary>
		public int WidthPixels { get; set; } = 1080;
		public int HeightPixels { get; set; } = 1920;
		public float Density { get; set; } = 2f;
		public float ScaledDensity { get; set; } = 2f;
		public DisplayMetricsDensity DensityDpi { get; set; } = DisplayMetricsDensity.Xhigh;
		public float Xdpi { get; set; } = 320;
		public float Ydpi { get; set; } = 320;
	}
}
