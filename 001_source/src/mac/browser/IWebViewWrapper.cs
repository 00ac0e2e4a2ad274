using AppKit;
using System;

namespace mac.browser
{
	/// <summary>
	/// A wrapper class to wrap both version of our webkit implemenation to reduce some duplication of code and provide a single class we can interface against. There are two fairly similar but incompatible webkit implementations by Apple, the older WebView and the WKWebView used from Mojave on.
	/// </summary>
	public interface IWebViewWrapper : IDisposable
	{
		/// <summary>
		/// The native view to add to the window, whichever WebKit implementation backs it.
		/// </summary>
		NSView NSView { get; }

		/// <summary>
		/// Returns nothing, so callers cannot read a script result.
		/// </summary>
		void EvaluateJavaScript(string script);

		void InitWindow(Dalvabex.Common.Infrastructure.LoggingContext loggingContext);

		void LoadUrl(string url);
	}
}
