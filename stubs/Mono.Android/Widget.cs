// Stand-in for Android.Widget and the platform's own resource ids (Android.Resource): widgets keep their state, toasts are shown.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android
{
	public sealed class Resource
	{
		public sealed class Drawable { public const int IcDialogAlert = 17301543; }
		public sealed class String { public const int Cancel = 17039360, No = 17039369, Ok = 17039370, Yes = 17039379; }
		public sealed class Layout { public const int SimpleListItem1 = 17367043; }
		public sealed class Id { public const int Text1 = 16908308, Content = 16908290, Home = 16908332; }
	}
}

namespace Android.Widget
{
	public enum ToastLength { Short = 0, Long = 1 }
	public enum Orientation { Horizontal = 0, Vertical = 1 }

	public class TextView : View
	{
		string text = "";
		public TextView(Context context) : base(context) { }
		public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		public virtual string Text { get => text; set => text = value ?? ""; }
		public void SetText(int resid) => Text = Resources.GetString(resid);
		internal override int WrapHeight => 96;
		/// <summary>
		/// Wrap size is a fixed estimate: 96 high, and 32 plus 16 per character wide up to 1080.
		/// Android measures the text with its font.
		/// </summary>
		internal override int WrapWidth => Math.Min(1080, 32 + 16 * Text.Length);
		internal override void ApplyAttributes(Func<string, string> attr)
		{
			base.ApplyAttributes(attr);
			if (attr("text") is string t) Text = LayoutInflater.Text(t);
		}
		public override string Describe() => base.Describe() + $" \"{Text}\"";
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { }
		public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class CompoundButton : Button
	{
		bool isChecked;
		public CompoundButton(Context context) : base(context) { }
		public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
			public bool IsChecked { get; }
		}
		public event EventHandler<CheckedChangeEventArgs> CheckedChange;
		public virtual bool Checked
		{
			get => isChecked;
			set {
				if (isChecked == value)
					return;
				isChecked = value;
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}
		public void Toggle() => Checked = !Checked;
		public override bool PerformClick()
		{
			Toggle();
			base.PerformClick();
			return true;
		}
		internal override void ApplyAttributes(Func<string, string> attr)
		{
			base.ApplyAttributes(attr);
			isChecked = attr("checked") == "true";
		}
		public override string Describe() => base.Describe() + (Checked ? " checked" : " unchecked");
	}

	public class ToggleButton : CompoundButton
	{
		public ToggleButton(Context context) : base(context) { }
		public ToggleButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public string TextOn { get; set; } = "ON";
		public string TextOff { get; set; } = "OFF";
		/// <summary>
		/// Text always follows Checked and a set value is dropped. On Android a set text stays
		/// until the checked state next changes.
		/// </summary>
		public override string Text { get => Checked ? TextOn : TextOff; set { } }
		internal override void ApplyAttributes(Func<string, string> attr)
		{
			base.ApplyAttributes(attr);
			if (attr("textOn") is string on) TextOn = LayoutInflater.Text(on);
			if (attr("textOff") is string off) TextOff = LayoutInflater.Text(off);
		}
	}

	public class Switch : CompoundButton
	{
		public Switch(Context context) : base(context) { }
		public Switch(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class ImageView : View
	{
		public ImageView(Context context) : base(context) { }
		public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		/// Stand-in: the image resource shown (0 when none or a bitmap).
		public int ImageResource { get; private set; }
		/// Stand-in: the size of the bitmap shown (0x0 when none).
		public int ImageWidth { get; private set; }
		public int ImageHeight { get; private set; }
		public void SetImageResource(int resId) { ImageResource = resId; ImageWidth = ImageHeight = 0; }
		public void SetImageBitmap(Bitmap bm) { ImageResource = 0; ImageWidth = bm?.Width ?? 0; ImageHeight = bm?.Height ?? 0; }
		public void SetImageDrawable(Drawable drawable)
		{
			if (drawable?.Bitmap != null) SetImageBitmap(drawable.Bitmap);
			else SetImageResource(drawable?.ResourceId ?? 0);
		}
		public string ImageDescription => ImageResource != 0 ? "@drawable/" + (Platform.ResourceName("Drawable", ImageResource) ?? ImageResource.ToString())
			: ImageWidth > 0 ? $"bitmap {ImageWidth}x{ImageHeight}" : "none";
		internal override int WrapHeight => ImageHeight > 0 ? ImageHeight : ImageResource != 0 ? 96 : 0;
		internal override int WrapWidth => ImageWidth > 0 ? ImageWidth : ImageResource != 0 ? 96 : 0;
		internal override void ApplyAttributes(Func<string, string> attr)
		{
			base.ApplyAttributes(attr);
			if (attr("src") is string src) SetImageResource(LayoutInflater.ResId("Drawable", src));
		}
		public override string Describe() => base.Describe() + " image=" + ImageDescription;
	}

	public class ProgressBar : View
	{
		int progress;
		public ProgressBar(Context context) : base(context) { }
		public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
		/// <summary>
		/// Lowering Max leaves a larger Progress as it is, unlike Android, which cuts Progress down
		/// to the new maximum.
		/// </summary>
		public int Max { get; set; } = 100;
		public int Progress { get => progress; set => progress = Math.Max(0, Math.Min(Max, value)); }
		public bool Indeterminate { get; set; }
		internal override int WrapHeight => 96;
		internal override void ApplyAttributes(Func<string, string> attr)
		{
			base.ApplyAttributes(attr);
			if (int.TryParse(attr("max"), out var max)) Max = max;
			if (int.TryParse(attr("progress"), out var p)) Progress = p;
		}
		public override string Describe() => base.Describe() + $" progress={Progress}";
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }
		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public Orientation Orientation { get; set; } = Orientation.Horizontal;
		internal override bool Stacked => Orientation == Orientation.Vertical;
		internal override void ApplyAttributes(Func<string, string> attr)
		{
			base.ApplyAttributes(attr);
			if (attr("orientation") == "vertical") Orientation = Orientation.Vertical;
		}
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }
		public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public interface IListAdapter : IJavaObject
	{
		int Count { get; }
		long GetItemId(int position);
		View GetView(int position, View convertView, ViewGroup parent);
	}

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
	{
		public abstract int Count { get; }
		public abstract Java.Lang.Object GetItem(int position);
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);
		/// <summary>
		/// Does nothing, unlike Android, where it tells the attached views to refresh. ListView
		/// here reads the adapter anew each time it is described.
		/// </summary>
		public void NotifyDataSetChanged() { }
	}

	/// Shows each item's ToString() in the layout's first TextView (or a plain TextView for SimpleListItem1).
	public class ArrayAdapter<T> : Java.Lang.Object, IListAdapter
	{
		readonly Context context;
		readonly int resource;
		readonly List<T> items;
		public ArrayAdapter(Context context, int textViewResourceId) : this(context, textViewResourceId, new List<T>()) { }
		public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects)
		{
			this.context = context;
			resource = textViewResourceId;
			items = objects.ToList();
		}
		public ArrayAdapter(Context context, int textViewResourceId, T[] objects) : this(context, textViewResourceId, (IList<T>)objects) { }
		public int Count => items.Count;
		public T GetItem(int position) => items[position];
		public long GetItemId(int position) => position;
		public int GetPosition(T item) => items.IndexOf(item);
		public void Add(T item) => items.Add(item);
		public void Remove(T item) => items.Remove(item);
		public void Clear() => items.Clear();
		public void NotifyDataSetChanged() { }
		public View GetView(int position, View convertView, ViewGroup parent)
		{
			View row = resource == Android.Resource.Layout.SimpleListItem1
				? new TextView(context) { Id = Android.Resource.Id.Text1 }
				: LayoutInflater.From(context).Inflate(resource, parent, false);
			// A row whose root is not a TextView gets its first TextView filled, where Android's
			// ArrayAdapter without a field id throws IllegalStateException. convertView is never
			// reused here.
			var text = row as TextView ?? FirstText(row);
			if (text != null)
				text.Text = items[position]?.ToString();
			return row;
		}
		static TextView FirstText(View v) => v as TextView ?? (v as ViewGroup)?.Children.Select(FirstText).FirstOrDefault(t => t != null);
	}

	public class AdapterView : ViewGroup
	{
		public AdapterView(Context context) : base(context) { }
		public AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}
		public event EventHandler<ItemClickEventArgs> ItemClick;
		public bool PerformItemClick(View view, int position, long id)
		{
			if (ItemClick == null)
				return false;
			ItemClick(this, new ItemClickEventArgs(this, view, position, id));
			return true;
		}
	}

	public class ListView : AdapterView
	{
		public ListView(Context context) : base(context) { }
		public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public IListAdapter Adapter { get; set; }
		public int Count => Adapter?.Count ?? 0;
		/// Stand-in: the text each row shows.
		public IEnumerable<string> RowTexts => Enumerable.Range(0, Count).Select(i => Adapter.GetView(i, null, this)).Select(v => (v as TextView)?.Text ?? v.Describe());
		internal override int WrapHeight => Count * 96;
		public override string Describe() => base.Describe() + $" rows={Count}" + string.Concat(RowTexts.Select((t, i) => $" [{i}] \"{t}\""));
	}

	public class Toast : Java.Lang.Object
	{
		string text;
		public ToastLength Duration { get; set; }
		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { text = text, Duration = duration };
		public static Toast MakeText(Context context, int resId, ToastLength duration) => MakeText(context, context.Resources.GetString(resId), duration);
		public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }
		/// <summary>
		/// Only the text is passed on, so Duration has no effect, unlike Android, where it sets how
		/// long the toast stays.
		/// </summary>
		public void Show() => Platform.Toast(text);
		/// <summary>
		/// Does nothing, unlike Android, where Cancel hides a toast that is showing or not yet
		/// shown.
		/// </summary>
		public void Cancel() { }
	}
}
