using AppKit;
using CoreGraphics;
using Dalvabex.Common.Infrastructure;
using Foundation;
using ui.brain.Brains;
using WebKit;

namespace mac.browser
{
	/// <summary>
	/// Wraps the legacy WebView (before Mojave). The page calls the brain through the JavaScriptDelegate set on its window object.
	/// </summary>
	public class WebViewWrapper : IWebViewWrapper
	{
		/// <summary>
		/// Name of the window object through which the page calls the brain; the brains are ComVisible for window.external, and one page serves every host.
		/// </summary>
		private const string BrainScriptObjectName = "external";

		private WebView _webView;

		private IBrain _brain;

		public WebViewWrapper(CGRect frame, IBrain brain, NSViewResizingMask mask)
		{
			_brain = brain;
			// A null frame name and a null group name are passed.
			_webView = new WebView(frame, null, null);
			_webView.AutoresizingMask = mask;
		}

		public NSView NSView
		{
			get { return _webView; }
		}

		public void EvaluateJavaScript(string script)
		{
			_webView.StringByEvaluatingJavaScriptFromString(script);
		}

		public void InitWindow(LoggingContext loggingContext)
		{
			using (var methodLogging = new MethodLogging(loggingContext, "WebViewWrapper.InitWindow"))
			{
				methodLogging.Log(LogLevel.Debug, "Setting the frame load and policy delegates");
				// This delegate exposes the brain to the page as window.external, the same object
				// name on every host.
				_webView.FrameLoadDelegate = new JavaScriptDelegate(loggingContext, _brain, BrainScriptObjectName);
				_webView.PolicyDelegate = new NoRedirectWebPolicyDelegate(loggingContext, _brain);
			}
		}

		public void LoadUrl(string url)
		{
			// PageUrl keeps the route after '#' as a URL fragment instead of part of the file
			// name.
			_webView.MainFrame.LoadRequest(new NSUrlRequest(WKWebViewWrapper.PageUrl(url)));
		}

		public void Dispose()
		{
			// Both delegates hold the brain, so they are cleared here. After disposal the view no
			// longer calls into them.
			_webView.FrameLoadDelegate = null;
			_webView.PolicyDelegate = null;
		}
	}
}
