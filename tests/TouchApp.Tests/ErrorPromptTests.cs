/*
 * Checks the error prompt fragment laid over the page on load, connection and certificate errors,
 * and how connectivity changes reach the web views and the status line. StartHome boots app 1 and
 * waits for the Home title; PageRequestTests uses it too. Prompt text is compared with the
 * resource strings formatted with the failing host, and AssertButtons checks which of Refresh,
 * Home and Open in Browser are visible. The last two tests call ErrorPromptFragment and
 * ConnectivityReceiver directly rather than going through a phone.
 */
using System;
using System.Collections.Generic;
using Android.Net.Http;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using StandIn.Device;
using Xunit;

namespace TouchApp.Tests
{
	public class ErrorPromptTests
	{
		/// <summary>
		/// An address the tests expect to fail to load, giving a general error prompt.
		/// </summary>
		const string Missing = "http://127.0.0.1:9/missing";
		/// <summary>
		/// The test site served over HTTPS on the next port up, which the tests expect to raise a
		/// certificate error.
		/// </summary>
		static string Https => $"https://127.0.0.1:{TestPhone.Port + 1}/site/";

		/// A started phone once its home page is on show (the start's app info check is no platform work Pump waits for).
		internal static Phone StartHome (Action<AppInfo> edit = null)
		{
			var phone = TestPhone.Start (1, edit);
			Assert.True (Platform.PumpUntil (() => ((WebView)phone.View ("htmlView")).Title == "Home"));
			return phone;
		}

		/// <summary>
		/// Counts the children of errorFragContainer, so 1 means a prompt is on show and 0 means it
		/// has been removed.
		/// </summary>
		static int PromptCount (Phone phone) => ((ViewGroup)phone.View ("errorFragContainer")).ChildCount;
		static string PromptText (Phone phone) => ((TextView)phone.View ("txtErrorPrompt")).Text;

		static void AssertButtons (Phone phone, bool refresh, bool home, bool browser)
		{
			Assert.Equal (refresh, phone.View ("btnRefresh").Visibility == ViewStates.Visible);
			Assert.Equal (home, phone.View ("btnHome").Visibility == ViewStates.Visible);
			Assert.Equal (browser, phone.View ("btnOpenBrowser").Visibility == ViewStates.Visible);
		}

		[Fact]
		public void PromptOffersHomeOrRefreshAndBackGoesBack ()
		{
			var phone = StartHome ();
			var page = (WebView)phone.View ("htmlView");
			phone.Run ($"tap {Missing}");
			// On a failed load the page becomes Invisible under the prompt rather than Gone.
			Assert.Equal (ViewStates.Invisible, page.Visibility);
			Assert.Equal (1, PromptCount (phone));
			Assert.Equal (phone.Top.GetString (Resource.String.err_prompt_general, "127.0.0.1"), PromptText (phone));
			AssertButtons (phone, false, true, false);
			phone.Run ("click btnHome");
			Assert.Equal ("Home", page.Title);
			Assert.Equal (ViewStates.Visible, page.Visibility);
			Assert.Equal (0, PromptCount (phone));

			phone.Run ("network off");
			// Refreshing while offline gives the no-connection prompt, which offers only Refresh.
			phone.Run ("menu menu_refresh");
			Assert.Equal (phone.Top.GetString (Resource.String.err_prompt_no_conn_or_data), PromptText (phone));
			AssertButtons (phone, true, false, false);
			phone.Run ("network on");
			phone.Run ("click btnRefresh");
			Assert.Equal ("Home", page.Title);
			Assert.Equal (0, PromptCount (phone));

			phone.Run ($"tap {TestPhone.Site}page2.html");
			phone.Run ($"tap {Missing}");
			Assert.Equal (1, PromptCount (phone));
			// Back from a prompt returns to the previous page and removes the prompt.
			phone.Run ("back");
			Assert.Equal ("Second Page", page.Title);
			Assert.Equal (0, PromptCount (phone));
		}

		[Fact]
		public void CertificateErrorPromptsAtStartAndAsksLater ()
		{
			var phone = TestPhone.Start (1, info => info.WebUrl = Https + "index.html");
			// The certificate error at start shows the SSL prompt with only the browser button,
			// and that button opens the failing URL.
			Assert.True (Platform.PumpUntil (() => PromptCount (phone) == 1));
			Assert.Equal (phone.Top.GetString (Resource.String.err_prompt_ssl, "127.0.0.1"), PromptText (phone));
			AssertButtons (phone, false, false, true);
			Assert.True (phone.Run ("click btnOpenBrowser").Has ($"intent: browser android.intent.action.VIEW data={Https}index.html"));

			// The same prompt shows the next error; the certificate's URL and browser button go.
			phone.Run ($"intent url={Missing}");
			Assert.Equal (phone.Top.GetString (Resource.String.err_prompt_general, "127.0.0.1"), PromptText (phone));
			AssertButtons (phone, false, true, false);

			phone.Run ("click btnHome");
			phone.Run ($"tap {TestPhone.Site}page2.html");
			// After start, a certificate error opens an "SSL Error" dialog instead of a prompt,
			// and the page stays on Second Page.
			phone.Run ($"tap {Https}page2.html");
			Assert.Equal (0, PromptCount (phone));
			Assert.Equal ("SSL Error", Platform.ShowingDialog.Title);
			Assert.True (phone.Run ("dialog Open in Browser").Has ($"intent: browser android.intent.action.VIEW data={Https}page2.html"));
			Assert.Equal ("Second Page", ((WebView)phone.View ("htmlView")).Title);
		}

		[Fact]
		public void ConnectivityReachesPageFooterAndStatus ()
		{
			var phone = StartHome (info => info.AppType = 1);
			var page = (WebView)phone.View ("htmlView");
			var footer = (WebView)phone.View ("htmlViewFooter");
			Assert.True (Platform.PumpUntil (() => {
				// Polls until the home page is in the cache. Each found response's Data stream is
				// disposed so that polling leaves no stream open.
				var cached = Cache.Instance.GetResponse (TestPhone.Site + "index.html");
				cached?.Data.Dispose ();
				return cached != null;
			}));
			phone.Run ("network off");
			Assert.False (page.NetworkAvailable);
			Assert.False (footer.NetworkAvailable);

			// Started offline, the home page comes from the cache and the status asks for a network.
			phone = TestPhone.Boot (0, null, Platform.DataDir);
			Platform.NetworkOn = false;
			Assert.False (phone.Start ().Has ("FATAL EXCEPTION"));
			var status = (TextView)phone.View ("htmlStatus");
			Assert.Equal ("Home", ((WebView)phone.View ("htmlView")).Title);
			Assert.Equal (ViewStates.Visible, status.Visibility);
			Assert.Equal (phone.Top.GetString (Resource.String.needNetwork), status.Text);
			phone.Run ("network on");
			Assert.Equal (ViewStates.Gone, status.Visibility);
			Assert.True (((WebView)phone.View ("htmlView")).NetworkAvailable);
		}

		[Fact]
		public void PromptRules ()
		{
			var phone = TestPhone.Start ();
			var view = (WebView)phone.View ("htmlView");
			var frag = ErrorPromptFragment.NewInstance ();
			// With true, a failed URL gives the General type and its host without the port; "no
			// url" with false gives NoConnection.
			frag.SetupForWebViewError (new WebViewErrorEventArgs (view, "http://example.com:81/x", "refused"), true);
			Assert.Equal (ErrorPromptType.General, frag.ErrorType);
			Assert.Equal (phone.Top.GetString (Resource.String.err_prompt_general, "example.com"), frag.Prompt);
			frag.SetupForWebViewError (new WebViewErrorEventArgs (view, "no url", "refused"), false);
			Assert.Equal (ErrorPromptType.NoConnection, frag.ErrorType);
			Assert.Equal (phone.Top.GetString (Resource.String.err_prompt_no_conn_or_data), frag.Prompt);

			frag.SetupForSSLError (new WebViewPageSSLErrorEventArgs (view, new SslError (SslErrorType.Untrusted, null, "https://bad.example.com/a")));
			Assert.Equal (ErrorPromptType.SSL, frag.ErrorType);
			Assert.Equal (phone.Top.GetString (Resource.String.err_prompt_ssl, "bad.example.com"), frag.Prompt);
			Assert.Equal ("https://bad.example.com/a", frag.ErrorUrl);
			// An SSL error whose URL cannot be parsed shows <UNKNOWN> as the host, while ErrorUrl
			// keeps the raw string.
			frag.SetupForSSLError (new WebViewPageSSLErrorEventArgs (view, new SslError (SslErrorType.Untrusted, null, "bad cert")));
			Assert.Equal (phone.Top.GetString (Resource.String.err_prompt_ssl, "<UNKNOWN>"), frag.Prompt);
			Assert.Equal ("bad cert", frag.ErrorUrl);

			// SetArgumentValues sets the prompt text directly and clears the URL left by the
			// earlier SSL setup.
			frag.SetArgumentValues (ErrorPromptType.General, "again");
			Assert.Null (frag.ErrorUrl);
			Assert.Equal ("again", frag.Prompt);
		}

		/// <summary>
		/// Records each value passed to ConnectivityChanged, in order.
		/// </summary>
		class Listener : IConnectivityListener
		{
			public readonly List<bool> Calls = new List<bool> ();
			public void ConnectivityChanged (bool isAvailable) => Calls.Add (isAvailable);
		}

		[Fact]
		public void ReceiverTellsOnlyChanges ()
		{
			var listener = new Listener ();
			var client = new InterceptingWebClient (true);
			var receiver = new ConnectivityReceiver (true, listener, client, null);
			// Setting true after constructing with true is no change and makes no call, and a
			// repeated false is reported once. The client's IsConnected follows each change.
			receiver.SetNetworkAvailability (true);
			Assert.Empty (listener.Calls);
			receiver.SetNetworkAvailability (false);
			receiver.SetNetworkAvailability (false);
			Assert.Equal (new [] { false }, listener.Calls);
			Assert.False (client.IsConnected);
			receiver.SetNetworkAvailability (true);
			Assert.Equal (new [] { false, true }, listener.Calls);
			Assert.True (client.IsConnected);
		}
	}
}
