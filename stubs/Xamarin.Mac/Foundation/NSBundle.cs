// Stand-in for Xamarin.Mac's Foundation (macOS only; not this product's code): NSBundle and NSProcessInfo.
// The program's own folder stands for its .app bundle; a bundle's identifier is read from its Contents/Info.plist.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Foundation
{
	public class NSBundle : NSObject
	{
		public NSBundle(string path)
		{
			BundlePath = System.IO.Path.GetFullPath(path);
		}

		public static NSBundle MainBundle { get; } = new NSBundle(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));

		public string BundlePath { get; }

		/// <summary>CFBundleIdentifier from the bundle's Contents/Info.plist; null when the bundle has none.</summary>
		public string BundleIdentifier
		{
			get
			{
				var infoPlist = System.IO.Path.Combine(BundlePath, "Contents", "Info.plist");
				if (!File.Exists(infoPlist))
				{
					return null;
				}
				using (var reader = XmlReader.Create(infoPlist, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
				{
					var key = XDocument.Load(reader).Descendants("key").FirstOrDefault(k => k.Value == "CFBundleIdentifier");
					return key?.ElementsAfterSelf().FirstOrDefault()?.Value;
				}
			}
		}
	}

	public class NSProcessInfo : NSObject
	{
		public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();

		/// <summary>
		/// There is no macOS here: the stand-in plays the version that ZENTEVAN_MACOS_VERSION gives ("10.13"), by default
		/// macOS 10.15, a system with WKWebView.
		/// </summary>
		public NSOperatingSystemVersion OperatingSystemVersion
		{
			get
			{
				var version = Version.Parse(Environment.GetEnvironmentVariable("ZENTEVAN_MACOS_VERSION") ?? "10.15");
				return new NSOperatingSystemVersion { Major = version.Major, Minor = version.Minor };
			}
		}
	}

	public struct NSOperatingSystemVersion
	{
		public nint Major;
		public nint Minor;
	}
}
