// Stand-in for Xamarin.Mac's WebKit (macOS only; not this product's code): the web page itself, played by standard
// input and output. Each input line is one call of the page: a name, optionally followed by a space and its argument
// (JSON text), delivered to the page's handler of that name (an unknown name is reported on standard error). Each
// script the app evaluates in the page is written to standard output on one line.
using System;
using Foundation;

namespace WebKit
{
	internal static class Page
	{
		private static Func<string, NSObject, bool> _receiver;

		/// <summary>The page now loaded: its calls go to the receiver (name, argument), which tells whether it knew the name.</summary>
		internal static void Load(Func<string, NSObject, bool> receiver)
		{
			_receiver = receiver;
		}

		internal static void Call(string line)
		{
			var space = line.IndexOf(' ');
			var name = space < 0 ? line : line.Substring(0, space);
			var argument = new NSString(space < 0 ? string.Empty : line.Substring(space + 1));
			var receiver = _receiver;
			if (receiver == null || !receiver(name, argument))
			{
				Console.Error.WriteLine("The page has no handler named \"" + name + "\"");
			}
		}

		internal static void Evaluate(string script)
		{
			Console.Out.WriteLine(script.Replace("\r", " ").Replace("\n", " "));
		}
	}
}
