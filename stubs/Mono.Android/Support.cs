// Stand-in for the Android support libraries (v7 AppCompat, v4 compat): action bar, dialogs shown to the user, search view, permissions.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.V7.App
{
	public class ActionBar : Java.Lang.Object
	{
		internal Android.Support.V7.Widget.Toolbar Toolbar;
		string title;
		public string Title { get => Toolbar?.Title ?? title; set { title = value; if (Toolbar != null) Toolbar.Title = value; } }
		public string Subtitle { get; set; }
		public int IconId { get; private set; }
		public bool DisplayHomeAsUp { get; private set; }
		public bool IsShowing { get; private set; } = true;
		public void SetIcon(int resId) => IconId = resId;
		public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => DisplayHomeAsUp = showHomeAsUp;
		/// <summary>
		/// Ignored here: the title keeps showing, unlike AppCompat, which hides it when showTitle
		/// is false.
		/// </summary>
		public void SetDisplayShowTitleEnabled(bool showTitle) { }
		public void Show() => IsShowing = true;
		public void Hide() => IsShowing = false;
	}

	public class AppCompatActivity : Activity
	{
		ActionBar actionBar;
		public ActionBar SupportActionBar => actionBar ?? (actionBar = new ActionBar());
		public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar)
		{
			var title = SupportActionBar.Title;
			actionBar.Toolbar = toolbar;
			// The fallback is the activity's class name, where AppCompat shows the activity's
			// label.
			if (toolbar != null && toolbar.Title == null)
				toolbar.Title = title ?? GetType().Name;
		}
	}

	/// Shown as "dialog: TITLE: MESSAGE [BUTTON] ..." and answered with Platform.ClickDialog.
	public class AlertDialog : Java.Lang.Object
	{
		internal Activity Owner;
		internal readonly List<(int which, string text, EventHandler<DialogClickEventArgs> handler)> buttons = new List<(int, string, EventHandler<DialogClickEventArgs>)>();
		public string Title { get; internal set; }
		public string Message { get; internal set; }
		public bool Cancelable { get; internal set; } = true;
		public int IconId { get; internal set; }
		public bool IsShowing { get; private set; }
		public IReadOnlyList<string> Buttons => buttons.Select(b => b.text).ToList();
		public event EventHandler CancelEvent;

		public void Show()
		{
			if (IsShowing)
				return;
			IsShowing = true;
			Platform.dialogs.Add(this);
			Platform.Show("dialog: " + this);
		}
		public void Dismiss()
		{
			IsShowing = false;
			Platform.dialogs.Remove(this);
		}
		public void Cancel()
		{
			Dismiss();
			CancelEvent?.Invoke(this, EventArgs.Empty);
		}
		internal void Click(string text)
		{
			var b = buttons.FirstOrDefault(x => string.Equals(x.text, text, StringComparison.OrdinalIgnoreCase));
			if (b.text == null)
				throw new ArgumentException($"The dialog has no button \"{text}\" (it has {string.Join(", ", Buttons)})");
			Dismiss();
			b.handler?.Invoke(this, new DialogClickEventArgs(b.which));
		}
		public override string ToString()
			=> (Title != null ? Title + ": " : "") + Message + string.Concat(buttons.Select(b => $" [{b.text}]"));

		public class Builder : Java.Lang.Object
		{
			readonly Context context;
			readonly AlertDialog dialog = new AlertDialog();
			public Builder(Context context) { this.context = context; dialog.Owner = context as Activity; }
			public Builder SetTitle(string title) { dialog.Title = title; return this; }
			public Builder SetTitle(int titleId) => SetTitle(context.GetString(titleId));
			public Builder SetMessage(string message) { dialog.Message = message; return this; }
			public Builder SetMessage(int messageId) => SetMessage(context.GetString(messageId));
			public Builder SetCancelable(bool cancelable) { dialog.Cancelable = cancelable; return this; }
			public Builder SetIcon(int iconId) { dialog.IconId = iconId; return this; }
			Builder Button(int which, string text, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.buttons.RemoveAll(b => b.which == which);
				dialog.buttons.Add((which, text, handler));
				return this;
			}
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(-1, text, handler);
			public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(-1, context.GetString(textId), handler);
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(-2, text, handler);
			public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(-2, context.GetString(textId), handler);
			public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(-3, text, handler);
			public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(-3, context.GetString(textId), handler);
			/// <summary>
			/// Returns the one dialog this builder edits, so later setter calls still change it and
			/// repeated Create or Show calls give the same object, where AppCompat builds a new
			/// dialog on each call.
			/// </summary>
			public AlertDialog Create() => dialog;
			public AlertDialog Show()
			{
				dialog.Show();
				return dialog;
			}
		}
	}
}

namespace Android.Support.V7.Widget
{
	public class Toolbar : ViewGroup
	{
		public Toolbar(Context context) : base(context) { }
		public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public string Title { get; set; }
		internal override int WrapHeight => 112;
		public override string Describe() => base.Describe() + (Title != null ? $" \"{Title}\"" : "");
	}

	public class SearchView : LinearLayout
	{
		public SearchView(Context context) : base(context) { }
		public SearchView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public class QueryTextSubmitEventArgs : EventArgs
		{
			public QueryTextSubmitEventArgs(bool handled, string query) { Handled = handled; Query = query; }
			public bool Handled { get; set; }
			public string Query { get; }
		}
		public class QueryTextChangeEventArgs : EventArgs
		{
			public QueryTextChangeEventArgs(bool handled, string newText) { Handled = handled; NewText = newText; }
			public bool Handled { get; set; }
			public string NewText { get; }
		}

		public event EventHandler<QueryTextSubmitEventArgs> QueryTextSubmit;
		public event EventHandler<QueryTextChangeEventArgs> QueryTextChange;
		public string QueryHint { get; set; }
		public string Query { get; private set; } = "";
		public bool Iconified { get; set; } = true;
		public bool HasFocus { get; private set; }

		/// Sets the query text and, with submit, submits a non-empty query (QueryTextSubmit).
		public void SetQuery(string query, bool submit)
		{
			Query = query ?? "";
			HasFocus = true;
			QueryTextChange?.Invoke(this, new QueryTextChangeEventArgs(false, Query));
			if (submit && Query.Length > 0)
				QueryTextSubmit?.Invoke(this, new QueryTextSubmitEventArgs(false, Query));
		}
		public void ClearFocus() => HasFocus = false;
		internal override int WrapHeight => 96;
		public override string Describe() => base.Describe() + $" query=\"{Query}\"" + (QueryHint != null ? $" hint=\"{QueryHint}\"" : "");
	}
}

namespace Android.Support.V4.Content
{
	public static class ContextCompat
	{
		/// Granted only when the manifest declares the permission and the user allowed it.
		public static Permission CheckSelfPermission(Context context, string permission) => Platform.CheckPermission(permission);
	}
}

namespace Android.Support.V4.App
{
	public static class ActivityCompat
	{
		/// Asks the user ("permission: ..."); the answer (Platform.AnswerPermission) goes to OnRequestPermissionsResult.
		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => Platform.RequestPermissions(activity, permissions, requestCode);
		/// <summary>
		/// Always false here; Android answers true after the user has denied the permission without
		/// choosing not to be asked again.
		/// </summary>
		public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) => false;
	}
}

namespace Android.Runtime
{
	public static partial class Platform
	{
		/// The dialog on show (the last shown one still showing); null when none.
		public static global::Android.Support.V7.App.AlertDialog ShowingDialog => dialogs.LastOrDefault(d => d.IsShowing);

		/// The user clicks the showing dialog's button with this text (case-insensitive).
		public static void ClickDialog(string buttonText)
		{
			CheckUi();
			(ShowingDialog ?? throw new InvalidOperationException("No dialog is showing")).Click(buttonText);
		}
	}
}
