/*
 * Picks a web view wrapper by macOS version: 10.14, or any major version above 10, gets the
 * WKWebView wrapper, while 10.13, for example, gets the older WebView wrapper.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using ui.brain.Brains;

namespace mac.browser
{
    public static class WebViewWrapperFactory
    {

        public static IWebViewWrapper Get(CGRect frame, IBrain brain, NSViewResizingMask mask)
        {
            var version = NSProcessInfo.ProcessInfo.OperatingSystemVersion;
            //mojave and up use WK Web View
            if (version.Major > 10 || version.Minor >= 14)
            {
                return new WKWebViewWrapper(frame, brain, mask);
            }
            return new WebViewWrapper(frame, brain, mask);
        }





    }
}
