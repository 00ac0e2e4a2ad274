// Stand-in for Xamarin.Mac's AppKit (macOS only; not this product's code): the application and its delegate.
// NSApplication.Main does what the main nib would: makes the class registered as "AppDelegate", tells it the app has
// launched, then runs the main run loop (work sent to the main thread, and the page's calls read from standard
// input) until Terminate. When input has ended and nothing has come for a second, the app terminates.
using System;
using System.Linq;
using Foundation;

namespace AppKit
{
	public class NSApplication : NSObject
	{
		private NSApplicationDelegate _delegate;

		public static NSApplication SharedApplication { get; } = new NSApplication();

		/// <summary>Nothing to set up: there is no Objective-C runtime here.</summary>
		public static void Init()
		{
		}

		public static void Main(string[] args)
		{
			var application = SharedApplication;
			var delegateType = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => !a.IsDynamic)
				.SelectMany(a => a.GetTypes())
				.FirstOrDefault(t => t.GetCustomAttributes(typeof(RegisterAttribute), false).Cast<RegisterAttribute>().Any(r => r.Name == "AppDelegate"));
			application._delegate = delegateType == null ? null : (NSApplicationDelegate)Activator.CreateInstance(delegateType);
			application._delegate?.DidFinishLaunching(new NSNotification());
			MainRunLoop.Run(WebKit.Page.Call, () => application.Terminate(application));
		}

		/// <summary>Tells the delegate, then ends the main run loop: NSApplication.Main returns to its caller.</summary>
		public void Terminate(NSObject sender)
		{
			_delegate?.WillTerminate(new NSNotification());
			MainRunLoop.Stop();
		}
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching(NSNotification notification)
		{
		}

		public virtual void WillTerminate(NSNotification notification)
		{
		}

		public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
		{
			return false;
		}
	}
}
