/*
 * Steers navigation in an older WebKit WebView. A request for a new window is not opened in the
 * view; its URL is written to the console and handed to the shared workspace, which opens it in
 * the system's default application for that URL. A request to navigate in place is answered with
 * ignore, so the loaded page stays where it is. The callbacks for mime type and for failed
 * policies have empty bodies.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using AppKit;
using Dalvabex.Common.Infrastructure;
using Foundation;
using ObjCRuntime;
using ui.brain.Brains;
using WebKit;

namespace mac
{
	/// <summary>
	/// Policy delegate which opens new window requests in the default browser and ignores in-place navigation.
	/// </summary>
	public class NoRedirectWebPolicyDelegate : WebPolicyDelegate, IWKNavigationDelegate
	{
		private LoggingContext _loggingContext;

		private IBrain _uiBrain;

		public NoRedirectWebPolicyDelegate(LoggingContext loggingContext, IBrain uiBrain)
		{
			_loggingContext = loggingContext;
			_uiBrain = uiBrain;
		}

		public override void DecidePolicyForMimeType(WebView webView, string mimeType, NSUrlRequest request, WebFrame frame, NSObject decisionToken)
		{
		}

		public override void DecidePolicyForNewWindow(WebView webView, NSDictionary actionInformation, NSUrlRequest request, string newFrameName, NSObject decisionToken)
		{
			Console.WriteLine(request.Url);
			NSWorkspace.SharedWorkspace.OpenUrl(request.Url);
		}

		public override void DecidePolicyForNavigation(WebView webView, NSDictionary actionInformation, NSUrlRequest request, WebFrame frame, NSObject decisionToken)
		{
			// Sends the ignore selector to the decision token, which turns down this navigation
			// whatever its target; with a delay of zero the call is still queued on the current
			// run loop rather than run at once.
			decisionToken.PerformSelector(new Selector("ignore"), null, 0d);
		}

		public override void UnableToImplementPolicy(WebView webView, NSError error, WebFrame frame)
		{
		}

		private NameValueCollection ParseRequest(string url)
		{
			NameValueCollection query = HttpUtility.ParseQueryString(url);
			Console.WriteLine(query["q"]);
			Console.Write(query);
			return query;
		}
	}
}
