// Stand-in phone (stubs/Device): boots the app on the stand-in platform and performs the user's and the page's acts, one command at a time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace StandIn.Device
{
	public class Phone
	{
		readonly List<string> said = new List<string> ();

		/// Boots the platform with the app; dataDir is the phone's data folder (kept between runs), appDir the app's files (default: this program's folder).
		public Phone (string dataDir, string appDir = null, Action<string> output = null)
		{
			if (output != null)
				Platform.Out = output;
			Platform.Boot (typeof (GaldaLin.TouchApp.Viewer.Android.MainActivity).Assembly, appDir ?? AppContext.BaseDirectory, dataDir);
		}

		public bool Quit { get; private set; }
		public Activity Top => Platform.TopActivity;

		/// Starts the launcher activity and waits until the phone is idle; returns the lines shown.
		public List<string> Start () => Capture (() => Platform.Launch ());

		/// Runs one command on the UI thread, waits until the phone is idle and returns the lines shown meanwhile.
		public List<string> Run (string command) => Capture (() => Execute (command.Trim ()));

		List<string> Capture (Action action)
		{
			int from = Platform.Shown.Count;
			said.Clear ();
			try {
				action ();
			} catch (Exception e) {
				Say ($"error: {e.GetType ().Name}: {e.Message}");
			}
			if (!Quit)
				Platform.Pump ();
			var lines = Platform.Shown.Skip (from).ToList ();
			lines.AddRange (said);
			return lines;
		}

		void Say (string line)
		{
			said.Add (line);
			Platform.Out?.Invoke (line);
		}

		void Execute (string command)
		{
			var parts = command.Split (' ', StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0)
				return;
			string verb = parts [0].ToLowerInvariant ();
			string rest = parts.Length > 1 ? command.Substring (command.IndexOf (' ') + 1).Trim () : "";
			string arg = parts.Length > 1 ? parts [1] : null;
			switch (verb) {
			case "screen":
				Screen ();
				break;
			case "menu":
				if (!Platform.ClickMenu (Need (arg, "menu ID")))
					Say ($"error: no menu item {arg} on show");
				break;
			case "click":
				if (!View (arg).PerformClick ())
					Say ($"error: {arg} does nothing when clicked");
				break;
			case "item":
				var list = View (arg) as ListView ?? throw new ArgumentException ($"{arg} is not a list");
				int position = int.Parse (Need (parts.ElementAtOrDefault (2), "item ID N"));
				list.PerformItemClick (list, position, position);
				break;
			case "tap":
				PageView (Need (arg, "tap URL")).TapLink (arg);
				break;
			case "search":
				Search (rest);
				break;
			case "back":
				Platform.Back ();
				break;
			case "dialog":
				Platform.ClickDialog (Need (rest, "dialog BUTTON"));
				break;
			case "swipe":
				Swipe (Number (arg), Number (parts.ElementAtOrDefault (2)));
				break;
			case "measure":
				var view = View (arg);
				int height = (int)Number (parts.ElementAtOrDefault (2));
				view.Measure (Android.Views.View.MeasureSpec.MakeMeasureSpec (1080, MeasureSpecMode.Exactly),
					Android.Views.View.MeasureSpec.MakeMeasureSpec (height, MeasureSpecMode.Exactly));
				Say ("measured: " + view.Describe ());
				break;
			case "network":
				Platform.NetworkOn = OnOff (arg);
				break;
			case "intent":
				SendIntent (parts.Skip (1));
				break;
			case "result":
				if (arg == "ok")
					Platform.AnswerResult (true, parts.ElementAtOrDefault (2));
				else if (arg == "cancel")
					Platform.AnswerResult (false, null);
				else
					throw new ArgumentException ("result ok [URI] | cancel");
				break;
			case "permission":
				Platform.AnswerPermission (arg == "grant" ? true : arg == "deny" ? false : throw new ArgumentException ("permission grant|deny"));
				break;
			case "page":
				Page (arg, parts.ElementAtOrDefault (2));
				break;
			case "recreate":
				Platform.Recreate ();
				break;
			case "wait":
				Platform.Wait ((int)Number (arg));
				break;
			case "quit":
				Quit = true;
				break;
			default:
				Say ($"error: unknown command {verb}");
				break;
			}
		}

		static string Need (string value, string usage) => string.IsNullOrEmpty (value) ? throw new ArgumentException ("usage: " + usage) : value;
		static float Number (string value) => float.Parse (Need (value, "a number"), CultureInfo.InvariantCulture);
		static bool OnOff (string value) => value == "on" ? true : value == "off" ? false : throw new ArgumentException ("network on|off");

		/// The view with this designer id name in the top activity (fragments included).
		public View View (string idName)
		{
			int id = Platform.ResourceId ("Id", Need (idName, "an id"));
			if (id == 0)
				throw new ArgumentException ($"no id named {idName}");
			return Top?.FindViewById (id) ?? throw new ArgumentException ($"{idName} is not on screen");
		}

		IEnumerable<View> AllViews ()
		{
			var stack = new Stack<View> ();
			if (Top != null)
				stack.Push (Top.ContentView);
			while (stack.Count > 0) {
				var v = stack.Pop ();
				yield return v;
				if (v is ViewGroup g)
					for (int i = g.ChildCount - 1; i >= 0; i--)
						stack.Push (g.GetChildAt (i));
			}
		}

		/// The top activity's web view whose page has this link, else htmlView, else its first web view.
		public WebView PageView (string link = null)
		{
			var views = AllViews ().OfType<WebView> ().ToList ();
			return views.FirstOrDefault (w => link != null && w.Links.Contains (link))
				?? views.FirstOrDefault (w => w.Name == "htmlView") ?? views.FirstOrDefault ()
				?? throw new InvalidOperationException ("no web view on screen");
		}

		void Search (string text)
		{
			var item = Enumerable.Range (0, Top?.OptionsMenu?.Size () ?? 0).Select (i => Top.OptionsMenu.GetItem (i))
				.FirstOrDefault (i => i.ActionView is Android.Support.V7.Widget.SearchView && i.IsVisible)
				?? throw new InvalidOperationException ("no search on show");
			item.ExpandActionView ();
			((Android.Support.V7.Widget.SearchView)item.ActionView).SetQuery (text, true);
		}

		// Down at fromY, Moves, Up at toY over ~100 ms, to the touched view's touch listener (the page).
		void Swipe (float fromY, float toY) => Platform.Swipe (fromY, toY, 100);

		void SendIntent (IEnumerable<string> pairs)
		{
			var intent = new Intent ();
			foreach (var pair in pairs) {
				int eq = pair.IndexOf ('=');
				if (eq <= 0)
					throw new ArgumentException ("intent key=value ...");
				string key = pair.Substring (0, eq), value = pair.Substring (eq + 1);
				if (value == "true" || value == "false")
					intent.PutExtra (key, value == "true");
				else if (int.TryParse (value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
					intent.PutExtra (key, n);
				else
					intent.PutExtra (key, value);
			}
			Platform.SendIntent (intent);
		}

		void Page (string what, string url)
		{
			var page = PageView ();
			switch (what) {
			case "geolocation": page.PageAsksGeolocation (); break;
			case "filechooser": page.PageAsksFile (); break;
			case "fullscreen": page.PageAsksFullscreen (); break;
			case "window": page.PageOpensWindow (Need (url, "page window URL")); break;
			default: throw new ArgumentException ("page geolocation|filechooser|fullscreen|window URL");
			}
		}

		/// What the phone shows: the top activity, its views with ids, each page's links, the menu and the dialog.
		public List<string> Screen ()
		{
			var lines = new List<string> ();
			var top = Top;
			lines.Add ("screen: " + (top == null ? "(no activity)" : top.GetType ().Name));
			if (top != null) {
				Walk (top.ContentView, 1, lines);
				if (top.OptionsMenu != null && top.OptionsMenu.Size () > 0)
					lines.AddRange (top.OptionsMenu.ToString ().Split ('\n').Select (item => "  menu: " + item));
			}
			var dialog = Platform.ShowingDialog;
			if (dialog != null)
				lines.Add ("  dialog: " + dialog);
			foreach (var line in lines)
				Say (line);
			return lines;
		}

		static void Walk (View view, int depth, List<string> lines)
		{
			bool named = view.Id != Android.Views.View.NoId && Platform.ResourceName ("Id", view.Id) != null;
			if (named) {
				string pad = new string (' ', depth * 2);
				string line = pad + view.Describe ();
				if (view is ViewGroup g && !(view is WebView) && g.ChildCount > 0)
					line += $" children={g.ChildCount}";
				lines.Add (line);
				if (view is WebView web)
					foreach (var link in web.Links)
						lines.Add (pad + "  link: " + link);
				depth++;
			}
			if (view is ViewGroup group)
				for (int i = 0; i < group.ChildCount; i++)
					Walk (group.GetChildAt (i), depth, lines);
		}
	}
}
