// Stand-in for Xamarin.Mac's WebKit (macOS only; not this product's code): WKWebView and its script message handlers.
// Loading a file URL loads the page on the main run loop (the navigation delegate decides nothing here, as with a
// delegate that implements no decision method); the page's calls (standard input, see Page) then reach the handlers
// registered under their names.
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WebKit
{
	public class WKWebView : NSView
	{
		public WKWebView(CGRect frame, WKWebViewConfiguration configuration) : base(frame)
		{
			Configuration = configuration;
		}

		public WKWebViewConfiguration Configuration { get; }

		public IWKNavigationDelegate NavigationDelegate { get; set; }

		public void LoadFileUrl(NSUrl url, NSUrl readAccessUrl)
		{
			BeginInvokeOnMainThread(() => Page.Load(Configuration.UserContentController.Receive));
		}

		/// <summary>Writes the script to standard output (the page); the result is unknown, so the handler gets null.</summary>
		public void EvaluateJavaScript(string javascript, WKJavascriptEvaluationResult completionHandler)
		{
			Page.Evaluate(javascript);
			completionHandler?.Invoke(null, null);
		}
	}

	public delegate void WKJavascriptEvaluationResult(NSObject result, NSError error);

	public class WKWebViewConfiguration : NSObject
	{
		public WKUserContentController UserContentController { get; } = new WKUserContentController();
	}

	public class WKUserContentController : NSObject
	{
		private readonly Dictionary<string, WKScriptMessageHandler> _handlers = new Dictionary<string, WKScriptMessageHandler>();

		/// <summary>Registers the handler under the name; a name can be registered once.</summary>
		public void AddScriptMessageHandler(WKScriptMessageHandler scriptMessageHandler, string name)
		{
			_handlers.Add(name, scriptMessageHandler);
		}

		public void RemoveScriptMessageHandler(string name)
		{
			_handlers.Remove(name);
		}

		internal bool Receive(string name, NSObject body)
		{
			WKScriptMessageHandler handler;
			if (!_handlers.TryGetValue(name, out handler))
			{
				return false;
			}
			handler.DidReceiveScriptMessage(this, new WKScriptMessage(name, body));
			return true;
		}
	}

	public abstract class WKScriptMessageHandler : NSObject
	{
		public abstract void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message);
	}

	public class WKScriptMessage : NSObject
	{
		internal WKScriptMessage(string name, NSObject body)
		{
			Name = name;
			Body = body;
		}

		public string Name { get; }

		public NSObject Body { get; }
	}

	public interface IWKNavigationDelegate
	{
	}
}
