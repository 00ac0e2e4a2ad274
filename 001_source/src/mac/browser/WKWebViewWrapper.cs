using AppKit;
using CoreGraphics;
using Dalvabex.Common.Infrastructure;
using Foundation;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ui.brain.Brains;
using WebKit;

namespace mac.browser
{
	/// <summary>
	/// Wraps the WKWebView (Mojave and up). The page calls the brain through a BrainWkScriptMessageHandler registered under the name of each brain method it can call;
	/// a NoRedirectWebPolicyDelegate is its navigation delegate.
	/// </summary>
	public class WKWebViewWrapper : IWebViewWrapper
	{
		private WKWebView _webView;

		private WKUserContentController _userContentController;

		private List<string> _handlerNames = new List<string>();

		private IBrain _brain;

		public WKWebViewWrapper(CGRect frame, IBrain brain, NSViewResizingMask mask)
		{
			_brain = brain;
			var configuration = new WKWebViewConfiguration();
			_userContentController = configuration.UserContentController;

			// The page calls the brain's public methods by name, with no argument or one JSON string.
			var handler = new BrainWkScriptMessageHandler(brain);
			// Public instance methods become handlers under their own names. A JavaScript call
			// names the handler, so the handler name is the brain method name.
			foreach (var method in brain.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
			{
				var parameters = method.GetParameters();
				// IsSpecialName skips property and event accessors, and the DeclaringType check
				// skips methods inherited from object. Only methods taking nothing or a single
				// string pass. Overloads share one name, so the Contains check registers that name
				// only once.
				if (!method.IsSpecialName && method.DeclaringType != typeof(object) && parameters.Length <= 1
					&& parameters.All(p => p.ParameterType == typeof(string)) && !_handlerNames.Contains(method.Name))
				{
					_userContentController.AddScriptMessageHandler(handler, method.Name);
					_handlerNames.Add(method.Name);
				}
			}

			// Every handler is registered on the configuration before the web view is built from
			// it.
			_webView = new WKWebView(frame, configuration);
			_webView.AutoresizingMask = mask;
		}

		public NSView NSView
		{
			get { return _webView; }
		}

		public void EvaluateJavaScript(string script)
		{
			_webView.EvaluateJavaScript(script, null);
		}

		public void InitWindow(LoggingContext loggingContext)
		{
			using (var methodLogging = new MethodLogging(loggingContext, "WKWebViewWrapper.InitWindow"))
			{
				methodLogging.Log(LogLevel.Debug, "Page calls go to " + _handlerNames.Count + " brain methods");
				_webView.NavigationDelegate = new NoRedirectWebPolicyDelegate(loggingContext, _brain);
			}
		}

		public void LoadUrl(string url)
		{
			var pageUrl = PageUrl(url);
			// Read access covers the page's whole directory, so the page can load the scripts and
			// styles beside it.
			_webView.LoadFileUrl(pageUrl, NSUrl.FromFilename(System.IO.Path.GetDirectoryName(pageUrl.Path)));
		}

		public void Dispose()
		{
			// The same names registered in the constructor are removed, so the controller no
			// longer holds the handler or the brain behind it.
			foreach (var name in _handlerNames)
			{
				_userContentController.RemoveScriptMessageHandler(name);
			}
			_handlerNames.Clear();
			_webView.NavigationDelegate = null;
		}

		/// <summary>
		/// The file URL of the page, keeping its route: "index.html#/route?lang=xx" is a file name and a fragment.
		/// </summary>
		internal static NSUrl PageUrl(string url)
		{
			// For "index.html#/activation/welcome?lang=en", only "index.html" becomes the file
			// URL, and "#/activation/welcome?lang=en" is appended unescaped. Passing the whole
			// string to FromFilename would escape '#' and '?' into the file name.
			var hash = url.IndexOf('#');
			if (hash < 0)
			{
				return NSUrl.FromFilename(url);
			}
			return new NSUrl(NSUrl.FromFilename(url.Substring(0, hash)).AbsoluteString + url.Substring(hash));
		}
	}
}
