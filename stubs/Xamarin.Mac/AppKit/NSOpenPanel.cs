// Stand-in for Xamarin.Mac's AppKit (macOS only; not this product's code): the folder picker, the pasteboard and the
// workspace. The picker's choice is the next line of standard input (an empty line, or the end of input, cancels).
using System.Collections.Generic;
using System.Diagnostics;
using Foundation;

namespace AppKit
{
	public class NSOpenPanel : NSObject
	{
		public static NSOpenPanel OpenPanel
		{
			get { return new NSOpenPanel(); }
		}

		public bool CanChooseFiles { get; set; }

		public bool CanChooseDirectories { get; set; }

		public bool AllowsMultipleSelection { get; set; }

		public bool CanCreateDirectories { get; set; }

		public NSUrl[] Urls { get; private set; } = new NSUrl[0];

		/// <summary>1 (OK) with the next input line as the chosen folder, 0 (Cancel) for an empty line or the end of input.</summary>
		public nint RunModal()
		{
			var line = MainRunLoop.NextLine();
			if (string.IsNullOrEmpty(line))
			{
				return 0;
			}
			Urls = new[] { NSUrl.FromFilename(line) };
			return 1;
		}
	}

	public class NSPasteboard : NSObject
	{
		private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

		public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard();

		/// <summary>Clears the pasteboard and declares the types it will hold.</summary>
		public nint DeclareTypes(string[] newTypes, NSObject newOwner)
		{
			_strings.Clear();
			foreach (var type in newTypes)
			{
				_strings[type] = null;
			}
			return 1;
		}

		public bool SetStringForType(string str, string type)
		{
			if (!_strings.ContainsKey(type))
			{
				return false;
			}
			_strings[type] = str;
			return true;
		}
	}

	public class NSWorkspace : NSObject
	{
		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

		/// <summary>Opens the URL in the default program, as far as Process.Start goes here.</summary>
		public bool OpenUrl(NSUrl url)
		{
			Process.Start(url.AbsoluteString);
			return true;
		}
	}
}
