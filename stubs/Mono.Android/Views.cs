// Stand-in for Android.Views: views that keep their state, touch and gestures, menus, and the inflaters that build them from the app's XML.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
	/// <summary>
	/// Views keep their state in plain properties; the inflaters read layout and menu XML through
	/// Platform, create view classes by reflection with a cached type lookup, and size each view
	/// from its layout parameters or its wrapped children. Touch reaches a view's listener through
	/// DispatchTouchEvent, TouchTarget picks the topmost shown view with a listener, and
	/// GestureDetector turns recorded samples into scroll, tap and fling callbacks.
	/// </summary>
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
	public enum MeasureSpecMode { Unspecified = 0, Exactly = 0x40000000, AtMost = int.MinValue }
	public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, Outside = 4, PointerDown = 5, PointerUp = 6, Mask = 255 }
	[Flags]
	public enum GravityFlags
	{
		NoGravity = 0, CenterHorizontal = 1, Left = 3, Right = 5, CenterVertical = 16, Center = 17, Top = 48, Bottom = 80,
		Start = 0x800003, End = 0x800005,
	}

	public class InflateException : Java.Lang.RuntimeException { public InflateException(string message) : base(message) { } }

	public interface IViewParent : IJavaObject { }

	public class View : Java.Lang.Object
	{
		public const int NoId = -1;
		IOnTouchListener touchListener;
		bool measured;

		public View(Context context) { Context = context; }
		/// <summary>
		/// The attribute set is ignored here, unlike Android, where the View constructor reads its
		/// standard attributes from it; in this stub the inflater applies them afterwards through
		/// ApplyAttributes.
		/// </summary>
		public View(Context context, IAttributeSet attrs) : this(context) { }
		public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context) { }

		public interface IOnTouchListener : IJavaObject { bool OnTouch(View v, MotionEvent e); }

		public static class MeasureSpec
		{
			public static int MakeMeasureSpec(int size, [GeneratedEnum] MeasureSpecMode mode) => (size & 0x3FFFFFFF) | (int)mode;
			public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000));
			public static int GetSize(int measureSpec) => measureSpec & 0x3FFFFFFF;
		}

		public Context Context { get; }
		public Android.Content.Res.Resources Resources => Context.Resources;
		public int Id { get; set; } = NoId;
		public virtual ViewStates Visibility { get; set; }
		public virtual bool Enabled { get; set; } = true;
		public float TranslationX { get; set; }
		public float TranslationY { get; set; }
		public float Alpha { get; set; } = 1f;
		public Java.Lang.Object Tag { get; set; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		public IViewParent Parent { get; internal set; }
		public View RootView => Parent is View p ? p.RootView : this;
		public bool IsShown => Visibility == ViewStates.Visible && (Parent == null || (Parent is View p && p.IsShown));
		/// Stand-in: how often Invalidate was called.
		public int InvalidateCount { get; private set; }

		public int MeasuredWidth { get; private set; }
		public int MeasuredHeight { get; private set; }
		/// The laid-out size: the measured size once measured, else what the layout parameters ask for.
		public int Width => measured ? MeasuredWidth : Size(LayoutParameters?.Width ?? ViewGroup.LayoutParams.WrapContent, (Parent as View)?.Width ?? 1080, WrapWidth);
		public int Height => measured ? MeasuredHeight : Size(LayoutParameters?.Height ?? ViewGroup.LayoutParams.WrapContent, (Parent as View)?.Height ?? 1920, WrapHeight);
		static int Size(int param, int parent, int wrap) => param >= 0 ? param : param == ViewGroup.LayoutParams.MatchParent ? parent : wrap;
		internal int ContentSize(bool height)
		{
			int param = (height ? LayoutParameters?.Height : LayoutParameters?.Width) ?? ViewGroup.LayoutParams.WrapContent;
			return measured ? (height ? MeasuredHeight : MeasuredWidth) : param >= 0 ? param : height ? WrapHeight : WrapWidth;
		}
		internal virtual int WrapWidth => 0;
		internal virtual int WrapHeight => 0;

		/// <summary>
		/// Unlike Android, nothing is cached, and no exception is thrown when OnMeasure does not
		/// call SetMeasuredDimension.
		/// </summary>
		public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);
		protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
			=> SetMeasuredDimension(GetDefaultSize(SuggestedMinimumWidth, widthMeasureSpec), GetDefaultSize(SuggestedMinimumHeight, heightMeasureSpec));
		protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
		{
			MeasuredWidth = measuredWidth;
			MeasuredHeight = measuredHeight;
			measured = true;
		}
		/// <summary>
		/// Fixed at 0 in this stub; Android takes the larger of the view's minimum size and its
		/// background's minimum size.
		/// </summary>
		protected int SuggestedMinimumWidth => 0;
		protected int SuggestedMinimumHeight => 0;
		public static int GetDefaultSize(int size, int measureSpec)
			=> MeasureSpec.GetMode(measureSpec) == MeasureSpecMode.Unspecified ? size : MeasureSpec.GetSize(measureSpec);
		/// <summary>
		/// Does nothing here, whereas Android schedules a new layout pass.
		/// </summary>
		public void RequestLayout() { }
		public void Invalidate() => InvalidateCount++;
		public bool Post(Action action) { Platform.Post(action); return true; }
		public bool PostDelayed(Action action, long delayMillis) { Platform.PostDelayed(action, delayMillis); return true; }

		public event EventHandler Click;
		public bool HasOnClickListeners => Click != null;
		public virtual bool PerformClick()
		{
			if (Click == null)
				return false;
			Click(this, EventArgs.Empty);
			return true;
		}

		public void SetOnTouchListener(IOnTouchListener l) => touchListener = l;
		internal bool HasTouchListener => touchListener != null;
		public virtual bool DispatchTouchEvent(MotionEvent e)
			=> (touchListener != null && Enabled && touchListener.OnTouch(this, e)) || OnTouchEvent(e);
		public virtual bool OnTouchEvent(MotionEvent e) => false;

		public View FindViewById(int id) => id == NoId ? null : Find(id);
		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
		internal virtual View Find(int id) => Id == id ? this : null;
		internal virtual View TouchTarget() => IsShown && touchListener != null ? this : null;

		protected virtual void OnFinishInflate() { }
		internal void FinishInflate() => OnFinishInflate();
		/// Applies the layout XML's attributes (android namespace, by local name).
		internal virtual void ApplyAttributes(Func<string, string> attr)
		{
			switch (attr("visibility")) {
			case "invisible": Visibility = ViewStates.Invisible; break;
			case "gone": Visibility = ViewStates.Gone; break;
			}
			if (attr("enabled") == "false")
				Enabled = false;
			if (float.TryParse(attr("alpha"), NumberStyles.Float, CultureInfo.InvariantCulture, out var alpha))
				Alpha = alpha;
		}

		/// Stand-in: one line of what the view shows, for the phone's screen.
		public virtual string Describe()
		{
			var sb = new StringBuilder(GetType().Name);
			var name = Platform.ResourceName("Id", Id);
			if (name != null) sb.Append(" #").Append(name);
			if (Visibility != ViewStates.Visible) sb.Append(' ').Append(Visibility.ToString().ToLowerInvariant());
			if (!Enabled) sb.Append(" disabled");
			if (TranslationY != 0) sb.Append(" translationY=").Append(TranslationY.ToString(CultureInfo.InvariantCulture));
			if (Alpha != 1) sb.Append(" alpha=").Append(Alpha.ToString(CultureInfo.InvariantCulture));
			if (measured) sb.Append($" measured={MeasuredWidth}x{MeasuredHeight}");
			return sb.ToString();
		}
	}

	public class ViewGroup : View, IViewParent
	{
		readonly List<View> children = new List<View>();
		public ViewGroup(Context context) : base(context) { }
		public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1, FillParent = -1, WrapContent = -2;
			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public int Width { get; set; }
			public int Height { get; set; }
		}

		public int ChildCount => children.Count;
		public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
		public int IndexOfChild(View child) => children.IndexOf(child);
		public void AddView(View child) => AddView(child, -1);
		public void AddView(View child, ViewGroup.LayoutParams @params) { child.LayoutParameters = @params; AddView(child, -1); }
		public virtual void AddView(View child, int index)
		{
			if (child.Parent != null)
				throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
			// The default here is match_parent by wrap_content; Android's base ViewGroup defaults
			// to wrap_content both ways.
			child.LayoutParameters = child.LayoutParameters ?? new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
			child.Parent = this;
			if (index < 0 || index > children.Count) children.Add(child);
			else children.Insert(index, child);
		}
		public virtual void RemoveView(View view)
		{
			if (children.Remove(view))
				view.Parent = null;
		}
		public void RemoveAllViews()
		{
			foreach (var c in children)
				c.Parent = null;
			children.Clear();
		}
		internal IEnumerable<View> Children => children;
		internal virtual bool Stacked => false;
		// Wrapping its children: a child that matches its parent counts with its own content size here.
		internal override int WrapHeight
		{
			get {
				var shown = children.Where(c => c.Visibility != ViewStates.Gone).Select(c => c.ContentSize(true));
				return Stacked ? shown.Sum() : shown.DefaultIfEmpty(0).Max();
			}
		}
		internal override int WrapWidth => children.Where(c => c.Visibility != ViewStates.Gone).Select(c => c.ContentSize(false)).DefaultIfEmpty(0).Max();

		internal override View Find(int id)
		{
			if (Id == id)
				return this;
			foreach (var c in children) {
				var v = c.Find(id);
				if (v != null)
					return v;
			}
			return null;
		}

		internal override View TouchTarget()
		{
			if (!IsShown)
				return null;
			for (int i = children.Count - 1; i >= 0; i--) {
				var t = children[i].TouchTarget();
				if (t != null)
					return t;
			}
			return base.TouchTarget();
		}
	}

	public sealed class MotionEvent : Java.Lang.Object
	{
		float x, y;
		/// <summary>
		/// metaState is ignored, and RawX and RawY equal GetX and GetY, unlike Android, where raw
		/// coordinates are relative to the screen rather than the view.
		/// </summary>
		public static MotionEvent Obtain(long downTime, long eventTime, [GeneratedEnum] MotionEventActions action, float x, float y, int metaState)
			=> new MotionEvent { DownTime = downTime, EventTime = eventTime, Action = action, x = x, y = y };
		public static MotionEvent Obtain(MotionEvent other)
			=> new MotionEvent { DownTime = other.DownTime, EventTime = other.EventTime, Action = other.Action, x = other.x, y = other.y };
		public MotionEventActions Action { get; private set; }
		public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;
		public long DownTime { get; private set; }
		public long EventTime { get; private set; }
		public float GetX() => x;
		public float GetY() => y;
		public float RawX => x;
		public float RawY => y;
		public void Recycle() { }
	}

	/// Turns Down/Move/Up events into OnDown, OnScroll, OnSingleTapUp and OnFling with a real velocity (px/s over the last 100 ms).
	public class GestureDetector : Java.Lang.Object
	{
		const float TouchSlop = 16, MinFlingVelocity = 100, MaxFlingVelocity = 16000;
		readonly IOnGestureListener listener;
		readonly List<MotionEvent> samples = new List<MotionEvent>();
		MotionEvent down;
		float lastX, lastY;
		bool inTapRegion;

		public GestureDetector(Context context, IOnGestureListener listener) { this.listener = listener; }
		public GestureDetector(IOnGestureListener listener) { this.listener = listener; }

		public interface IOnGestureListener : IJavaObject
		{
			bool OnDown(MotionEvent e);
			bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
			void OnLongPress(MotionEvent e);
			bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
			void OnShowPress(MotionEvent e);
			bool OnSingleTapUp(MotionEvent e);
		}

		public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener
		{
			public virtual bool OnDown(MotionEvent e) => false;
			public virtual bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) => false;
			public virtual void OnLongPress(MotionEvent e) { }
			public virtual bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) => false;
			public virtual void OnShowPress(MotionEvent e) { }
			public virtual bool OnSingleTapUp(MotionEvent e) => false;
		}

		public class FlingEventArgs : EventArgs
		{
			public FlingEventArgs(bool handled, MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
			{
				Handled = handled; E1 = e1; E2 = e2; VelocityX = velocityX; VelocityY = velocityY;
			}
			public bool Handled { get; set; }
			public MotionEvent E1 { get; }
			public MotionEvent E2 { get; }
			public float VelocityX { get; }
			public float VelocityY { get; }
		}

		public class ScrollEventArgs : EventArgs
		{
			public ScrollEventArgs(bool handled, MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
			{
				Handled = handled; E1 = e1; E2 = e2; DistanceX = distanceX; DistanceY = distanceY;
			}
			public bool Handled { get; set; }
			public MotionEvent E1 { get; }
			public MotionEvent E2 { get; }
			public float DistanceX { get; }
			public float DistanceY { get; }
		}

		/// <summary>
		/// OnShowPress and OnLongPress are never raised by this stub, unlike Android's detector,
		/// which raises them on timers while the finger stays down.
		/// </summary>
		public bool OnTouchEvent(MotionEvent ev)
		{
			float x = ev.GetX(), y = ev.GetY();
			switch (ev.ActionMasked) {
			case MotionEventActions.Down:
				down = MotionEvent.Obtain(ev);
				samples.Clear();
				samples.Add(down);
				lastX = x;
				lastY = y;
				inTapRegion = true;
				return listener.OnDown(ev);
			case MotionEventActions.Move:
				if (down == null)
					return false;
				samples.Add(MotionEvent.Obtain(ev));
				float dx = lastX - x, dy = lastY - y;
				if (inTapRegion) {
					if (Math.Abs(x - down.GetX()) <= TouchSlop && Math.Abs(y - down.GetY()) <= TouchSlop)
						return false;
					inTapRegion = false;
				} else if (Math.Abs(dx) < 1 && Math.Abs(dy) < 1)
					return false;
				lastX = x;
				lastY = y;
				return listener.OnScroll(down, ev, dx, dy);
			case MotionEventActions.Up:
				if (down == null)
					return false;
				samples.Add(MotionEvent.Obtain(ev));
				bool handled;
				if (inTapRegion)
					handled = listener.OnSingleTapUp(ev);
				else {
					var recent = samples.Where(s => ev.EventTime - s.EventTime <= 100).ToList();
					var first = recent.First();
					float dt = (ev.EventTime - first.EventTime) / 1000f;
					float vx = dt > 0 ? Clamp((x - first.GetX()) / dt) : 0, vy = dt > 0 ? Clamp((y - first.GetY()) / dt) : 0;
					handled = (Math.Abs(vx) > MinFlingVelocity || Math.Abs(vy) > MinFlingVelocity) && listener.OnFling(down, ev, vx, vy);
				}
				down = null;
				return handled;
			case MotionEventActions.Cancel:
				down = null;
				return false;
			}
			return false;
		}

		static float Clamp(float v) => Math.Max(-MaxFlingVelocity, Math.Min(MaxFlingVelocity, v));
	}

	public interface IMenu : IJavaObject
	{
		IMenuItem FindItem(int id);
		IMenuItem GetItem(int index);
		int Size();
		IMenuItem Add(int groupId, int itemId, int order, string title);
		void Clear();
	}

	public interface IMenuItem : IJavaObject
	{
		int ItemId { get; }
		string Title { get; }
		Java.Lang.ICharSequence TitleFormatted { get; }
		Drawable Icon { get; }
		bool IsVisible { get; }
		bool IsEnabled { get; }
		View ActionView { get; }
		bool IsActionViewExpanded { get; }
		IMenuItem SetTitle(string title);
		IMenuItem SetIcon(int iconRes);
		IMenuItem SetIcon(Drawable icon);
		IMenuItem SetVisible(bool visible);
		IMenuItem SetEnabled(bool enabled);
		IMenuItem SetActionView(View view);
		bool ExpandActionView();
		bool CollapseActionView();
	}

	sealed class Menu : Java.Lang.Object, IMenu
	{
		readonly Context context;
		internal readonly List<MenuItem> Items = new List<MenuItem>();
		public Menu(Context context) { this.context = context; }
		public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
		public IMenuItem GetItem(int index) => Items[index];
		public int Size() => Items.Count;
		/// <summary>
		/// groupId and order are ignored, so items keep insertion order, unlike Android, which
		/// sorts them by order.
		/// </summary>
		public IMenuItem Add(int groupId, int itemId, int order, string title)
		{
			var item = new MenuItem(context, itemId, title);
			Items.Add(item);
			return item;
		}
		public void Clear() => Items.Clear();
		public override string ToString() => string.Join("\n", Items.Select(i => i.Describe()));
	}

	sealed class MenuItem : Java.Lang.Object, IMenuItem
	{
		public MenuItem(Context context, int id, string title) { ItemId = id; Title = title; }
		public int ItemId { get; }
		public string Title { get; private set; }
		public Java.Lang.ICharSequence TitleFormatted => Title == null ? null : new Java.Lang.String(Title);
		public Drawable Icon { get; private set; }
		public bool IsVisible { get; private set; } = true;
		public bool IsEnabled { get; private set; } = true;
		public View ActionView { get; private set; }
		public bool IsActionViewExpanded { get; private set; }
		public IMenuItem SetTitle(string title) { Title = title; return this; }
		public IMenuItem SetIcon(int iconRes) { Icon = new Drawable(iconRes); return this; }
		public IMenuItem SetIcon(Drawable icon) { Icon = icon; return this; }
		public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
		public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
		public IMenuItem SetActionView(View view) { ActionView = view; return this; }
		public bool ExpandActionView() { if (ActionView == null) return false; IsActionViewExpanded = true; return true; }
		public bool CollapseActionView() { bool was = IsActionViewExpanded; IsActionViewExpanded = false; return was; }
		public string Describe() => $"{Platform.ResourceName("Id", ItemId) ?? ItemId.ToString()} \"{Title}\""
			+ (Icon != null ? " icon=" + Icon : "") + (IsVisible ? "" : " hidden") + (IsEnabled ? "" : " disabled")
			+ (ActionView != null ? $" actionView={ActionView.GetType().Name}{(IsActionViewExpanded ? " expanded" : "")}" : "");
	}

	/// Builds menus from Resources/menu/NAME.xml (NAME = the app's Resource.Menu name).
	public class MenuInflater : Java.Lang.Object
	{
		readonly Context context;
		public MenuInflater(Context context) { this.context = context; }
		public void Inflate(int menuRes, IMenu menu)
		{
			var name = Platform.ResourceName("Menu", menuRes);
			var file = Platform.ResourceFile("menu", name) ?? throw new Android.Content.Res.Resources.NotFoundException($"Menu resource #0x{menuRes:x} ({name}) not found");
			foreach (var e in XDocument.Load(file).Descendants().Where(e => e.Name.LocalName == "item")) {
				string A(string n) => e.Attributes().FirstOrDefault(a => a.Name.LocalName == n)?.Value;
				var item = menu.Add(0, LayoutInflater.IdOf(A("id")), 0, LayoutInflater.Text(A("title")));
				if (A("icon") is string icon)
					item.SetIcon(LayoutInflater.ResId("Drawable", icon));
				if (A("visible") == "false")
					item.SetVisible(false);
				if (A("enabled") == "false")
					item.SetEnabled(false);
				if (A("actionViewClass") is string cls)
					item.SetActionView(LayoutInflater.Create(LayoutInflater.ViewType(cls), context, null));
			}
		}
	}

	sealed class XmlAttributeSet : Java.Lang.Object, IAttributeSet
	{
		readonly List<XAttribute> attrs;
		public XmlAttributeSet(XElement e) { attrs = e.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList(); }
		public int AttributeCount => attrs.Count;
		public string GetAttributeName(int index) => attrs[index].Name.LocalName;
		public string GetAttributeValue(int index) => attrs[index].Value;
		public string GetAttributeValue(string namespaceUri, string name)
			=> attrs.FirstOrDefault(a => a.Name.LocalName == name && (namespaceUri == null || a.Name.NamespaceName == namespaceUri))?.Value;
	}

	/// Builds views from Resources/layout/NAME.xml: element names are view classes (bare names from Android.Widget, Android.Webkit,
	/// Android.Views; dotted Java names capitalised per segment; custom views by full .NET name), ids through the app's Resource.Id.
	public class LayoutInflater : Java.Lang.Object
	{
		const string TAG = "LayoutInflater";
		static readonly ConcurrentDictionary<string, Type> types = new ConcurrentDictionary<string, Type>();
		public LayoutInflater(Context context) { Context = context; }
		public Context Context { get; }
		public static LayoutInflater From(Context context) => new LayoutInflater(context);
		internal static void Reset() => types.Clear();

		public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			var view = Build(LoadLayout(resource), root);
			if (root != null && attachToRoot) {
				root.AddView(view);
				return root;
			}
			return view;
		}

		static XElement LoadLayout(int resource)
		{
			var name = Platform.ResourceName("Layout", resource);
			var file = Platform.ResourceFile("layout", name) ?? throw new Android.Content.Res.Resources.NotFoundException($"Layout resource #0x{resource:x} ({name}) not found");
			return XDocument.Load(file).Root;
		}

		View Build(XElement e, ViewGroup parent)
		{
			if (e.Name.LocalName == "include")
				return Build(LoadLayout(ResId("Layout", (string)e.Attribute("layout"))), parent);
			var view = Create(ViewType(e.Name.LocalName), Context, new XmlAttributeSet(e));
			string A(string n) => (string)e.Attribute(Platform.AndroidNs + n);
			if (A("id") is string id)
				view.Id = IdOf(id);
			view.LayoutParameters = new ViewGroup.LayoutParams(Dimension(A("layout_width")), Dimension(A("layout_height")));
			view.ApplyAttributes(A);
			if (view is ViewGroup g)
				foreach (var c in e.Elements())
					g.AddView(Build(c, g));
			view.FinishInflate();
			return view;
		}

		internal static Type ViewType(string name)
		{
			return types.GetOrAdd(name, n => {
				var asms = new[] { typeof(View).Assembly, Platform.AppAssembly }.Where(a => a != null).ToList();
				var candidates = n.Contains('.')
					? new[] { n, string.Join(".", n.Split('.').Select(s => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1))) }
					: new[] { "Android.Widget." + n, "Android.Webkit." + n, "Android.Views." + n };
				foreach (var c in candidates)
					foreach (var a in asms)
						if (a.GetType(c) is Type t && typeof(View).IsAssignableFrom(t))
							return t;
				throw new InflateException($"Error inflating class {n}: no such view class");
			});
		}

		internal static View Create(Type type, Context context, IAttributeSet attrs)
		{
			try {
				var withAttrs = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
				if (withAttrs != null)
					return (View)withAttrs.Invoke(new object[] { context, attrs });
				var plain = type.GetConstructor(new[] { typeof(Context) }) ?? throw new InflateException($"Error inflating class {type.FullName}: no (Context) constructor");
				return (View)plain.Invoke(new object[] { context });
			} catch (TargetInvocationException e) {
				throw e.InnerException;
			}
		}

		internal static int IdOf(string value)
		{
			if (value == null)
				return View.NoId;
			var name = value.Substring(value.IndexOf('/') + 1);
			int id = value.StartsWith("@android:") ? Platform.ResourceId("Id", char.ToUpperInvariant(name[0]) + name.Substring(1)) : Platform.ResourceId("Id", name);
			if (id == 0)
				Log.W(TAG, $"Unknown id {value}");
			return id == 0 ? View.NoId : id;
		}

		/// "@kind/NAME" -> the app's id for it.
		internal static int ResId(string kind, string value)
		{
			var name = value?.Substring(value.IndexOf('/') + 1);
			int id = Platform.ResourceId(kind, name);
			return id != 0 ? id : throw new InflateException($"Unknown resource {value}");
		}

		/// "@string/NAME" -> its text; anything else is literal.
		internal static string Text(string value)
			=> value != null && value.StartsWith("@string/") ? Platform.GetString(ResId("String", value), null) : value;

		static int Dimension(string value)
		{
			if (value == null || value == "wrap_content")
				return ViewGroup.LayoutParams.WrapContent;
			if (value == "match_parent" || value == "fill_parent")
				return ViewGroup.LayoutParams.MatchParent;
			var num = new string(value.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
			float.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out var f);
			// Every unit but px is doubled, a fixed density of 2 ("12dp" gives 24, "12px" gives
			// 12); Android scales dp by the display's density.
			return (int)Math.Round(value.EndsWith("px") ? f : f * 2);
		}
	}
}

namespace Android.Animation
{
	/// Ends at its last value: Start sets the target's property (by name, e.g. "translationY") at once.
	public class ObjectAnimator : Java.Lang.Object
	{
		Java.Lang.Object target;
		string property;
		float[] values;
		public static ObjectAnimator OfFloat(Java.Lang.Object target, string propertyName, params float[] values)
			=> new ObjectAnimator { target = target, property = propertyName, values = values };
		public long Duration { get; private set; } = 300;
		public ObjectAnimator SetDuration(long duration) { Duration = duration; return this; }
		public event EventHandler AnimationEnd;
		/// <summary>
		/// Unlike Android, Duration is ignored and AnimationEnd fires before Start returns.
		/// </summary>
		public void Start()
		{
			var name = char.ToUpperInvariant(property[0]) + property.Substring(1);
			var p = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
			if (p == null || p.PropertyType != typeof(float) || values.Length == 0)
				throw new ArgumentException($"No float property {property} on {target.GetType().Name}");
			p.SetValue(target, values[values.Length - 1]);
			AnimationEnd?.Invoke(this, EventArgs.Empty);
		}
	}
}
