// Stand-in for Xamarin.Mac's AppKit (macOS only; not this product's code): windows, views and the screen.
// Nothing is drawn: a window holds its views, and its page is standard input and output (see WebKit).
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSView : NSObject
	{
		private readonly List<NSView> _subviews = new List<NSView>();

		public NSView(CGRect frameRect)
		{
			Frame = frameRect;
		}

		public CGRect Frame { get; }

		public NSViewResizingMask AutoresizingMask { get; set; }

		public bool AutoresizesSubviews { get; set; }

		public void AddSubview(NSView aView)
		{
			_subviews.Add(aView);
		}
	}

	public class NSWindow : NSObject
	{
		public NSWindow(IntPtr handle)
		{
		}

		public NSWindow(NSCoder coder)
		{
		}

		public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation)
		{
			Frame = contentRect;
		}

		public string Title { get; set; }

		public CGRect Frame { get; }

		public NSView ContentView { get; set; }

		public CGSize MinSize { get; set; }

		public NSWindowDelegate Delegate { get; set; }

		/// <summary>No screen to show it on: the window's page is already standard input and output.</summary>
		public void MakeKeyAndOrderFront(NSObject sender)
		{
		}
	}

	public class NSWindowDelegate : NSObject
	{
		public virtual bool WindowShouldClose(NSObject sender)
		{
			return true;
		}
	}

	public class NSWindowController : NSObject
	{
		public NSWindowController(IntPtr handle)
		{
		}

		public NSWindowController(NSCoder coder)
		{
		}

		/// <summary>There are no nibs here: the window is the one the controller is given.</summary>
		public NSWindowController(string windowNibName)
		{
		}

		public NSWindow Window { get; set; }
	}

	public class NSScreen : NSObject
	{
		public static NSScreen MainScreen { get; } = new NSScreen();

		/// <summary>There is no screen here: the stand-in's main screen is 1920 by 1080.</summary>
		public CGRect Frame
		{
			get { return new CGRect(0, 0, 1920, 1080); }
		}
	}

	[Flags]
	public enum NSViewResizingMask
	{
		WidthSizable = 2,
		HeightSizable = 16
	}

	[Flags]
	public enum NSWindowStyle
	{
		Titled = 1,
		Closable = 2,
		Miniaturizable = 4,
		Resizable = 8
	}

	public enum NSBackingStore
	{
		Buffered = 2
	}
}
