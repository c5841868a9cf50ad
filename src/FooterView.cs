using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Web view that displays the footer and hides itself when its measured height is too large.
	/// </summary>
	public class FooterView : WebView
	{
		public const string TAG = "FooterView";

		//So far, the footer seems to max out at around 65dp, trigger error handle larger than that
		public int Footer_Too_High_DP = 80;

		public FooterView (Context context) 
			: base(context)
		{
			Initialize ();
		}

		public FooterView (Context context, IAttributeSet attrs) 
			: base(context, attrs)
		{
			Initialize ();
		}

		public FooterView (Context context, IAttributeSet attrs, int defStyle) 
			: base(context, attrs, defStyle) 
		{
			Initialize ();
		}

		private void Initialize () {}


		/// <summary>
		/// Measures once, then either collapses to zero height or measures again normally.
		/// </summary>
		protected override void OnMeasure (int widthMeasureSpec, int heightMeasureSpec)
		{
			base.OnMeasure (widthMeasureSpec, heightMeasureSpec);

			int width = MeasuredWidth;
			int height = MeasuredHeight;
			if (height == 0) {
				return;
			}

			int heightInDp = ConvertPixelsToDp (height);
			TraceLog.Debug (TAG, "{0} Height in DP", heightInDp);
			// With density 2.0, a 200px footer is 100dp, above the 80dp limit, so it is hidden.
			if (heightInDp > Footer_Too_High_DP) {
				TraceLog.Warn (TAG, "Hiding footer, its requested size is too large");
				SetMeasuredDimension (width, 0);
			} else {
				base.OnMeasure (widthMeasureSpec, heightMeasureSpec);
			}
		}

		private int ConvertPixelsToDp (float pixelValue)
		{
			// Truncates toward zero, so e.g. 161px at density 2.0 gives 80dp and is not hidden.
			return (int)(pixelValue / Resources.DisplayMetrics.Density);
		}
	}
}
