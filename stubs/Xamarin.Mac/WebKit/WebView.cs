// Stand-in for Xamarin.Mac's WebKit (macOS only; not this product's code): the legacy WebView (before macOS 10.14).
// Loading a request clears the page's window object (the frame-load delegate's webView:didClearWindowObject:forFrame:)
// and makes it the page: each call read from standard input goes to the objects set on the window, through their
// invokeUndefinedMethodFromWebScript:withArguments:. Scripts are written to standard output, as for WKWebView.
using System.Collections.Generic;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WebKit
{
	public class WebView : NSView
	{
		private readonly WebScriptObject _windowScriptObject = new WebScriptObject();

		public WebView(CGRect frame, string frameName, string groupName) : base(frame)
		{
			MainFrame = new WebFrame(this);
		}

		public WebFrame MainFrame { get; }

		public IWebFrameLoadDelegate FrameLoadDelegate { get; set; }

		public WebPolicyDelegate PolicyDelegate { get; set; }

		/// <summary>Writes the script to standard output (the page); its result is unknown here, so it is empty.</summary>
		public string StringByEvaluatingJavaScriptFromString(string script)
		{
			Page.Evaluate(script);
			return string.Empty;
		}

		internal void Load(NSUrlRequest request)
		{
			BeginInvokeOnMainThread(() =>
			{
				(FrameLoadDelegate as NSObject)?.PerformExport("webView:didClearWindowObject:forFrame:", this, _windowScriptObject, MainFrame);
				Page.Load(_windowScriptObject.Receive);
			});
		}
	}

	public class WebFrame : NSObject
	{
		private readonly WebView _webView;

		internal WebFrame(WebView webView)
		{
			_webView = webView;
		}

		public void LoadRequest(NSUrlRequest request)
		{
			_webView.Load(request);
		}
	}

	public interface IWebFrameLoadDelegate
	{
	}

	public class WebPolicyDelegate : NSObject
	{
		public virtual void DecidePolicyForMimeType(WebView webView, string mimeType, NSUrlRequest request, WebFrame frame, NSObject decisionToken)
		{
		}

		public virtual void DecidePolicyForNewWindow(WebView webView, NSDictionary actionInformation, NSUrlRequest request, string newFrameName, NSObject decisionToken)
		{
		}

		public virtual void DecidePolicyForNavigation(WebView webView, NSDictionary actionInformation, NSUrlRequest request, WebFrame frame, NSObject decisionToken)
		{
		}

		public virtual void UnableToImplementPolicy(WebView webView, NSError error, WebFrame frame)
		{
		}
	}

	public class WebScriptObject : NSObject
	{
		private readonly Dictionary<string, NSObject> _values = new Dictionary<string, NSObject>();

		public void SetValueForKey(NSObject value, NSString key)
		{
			_values[key.ToString()] = value;
		}

		internal bool Receive(string name, NSObject argument)
		{
			var arguments = argument.ToString().Length == 0 ? new NSObject[0] : new[] { argument };
			return _values.Values.Any(value => value.PerformExport("invokeUndefinedMethodFromWebScript:withArguments:", name, arguments));
		}
	}
}
