// Stand-in for Xamarin.Mac's Foundation (macOS only; not this product's code): NSUrl and NSUrlRequest over
// System.Uri and the local file system.
using System;
using System.IO;
using System.Linq;

namespace Foundation
{
	public class NSUrl : NSObject
	{
		public NSUrl(string urlString)
		{
			AbsoluteString = new Uri(urlString, UriKind.Absolute).OriginalString;
		}

		/// <summary>A file URL for the path; a folder's URL ends with a slash.</summary>
		public static NSUrl FromFilename(string path)
		{
			var fullPath = System.IO.Path.GetFullPath(path);
			var escaped = string.Join("/", fullPath.Split('/').Select(Uri.EscapeDataString));
			return new NSUrl("file://" + escaped + (Directory.Exists(fullPath) && !fullPath.EndsWith("/") ? "/" : string.Empty));
		}

		public string AbsoluteString { get; }

		/// <summary>The unescaped path, without a trailing slash.</summary>
		public string Path
		{
			get
			{
				var path = Uri.UnescapeDataString(new Uri(AbsoluteString).AbsolutePath);
				return path.Length > 1 ? path.TrimEnd('/') : path;
			}
		}

		/// <summary>
		/// Answers NSURLVolumeNameKey: the name of the volume holding the file, as the file system reports it (Mono names
		/// a volume by its mount point). A file that does not exist gives NSFileReadNoSuchFileError (260).
		/// </summary>
		public bool TryGetResource(NSString key, out NSObject value, out NSError error)
		{
			if (key.ToString() != "NSURLVolumeNameKey")
			{
				throw new NotSupportedException("The stand-in answers NSURLVolumeNameKey only: " + key);
			}
			var path = Path;
			if (!File.Exists(path) && !Directory.Exists(path))
			{
				value = null;
				error = new NSError(new NSString("NSCocoaErrorDomain"), 260);
				return false;
			}
			var volume = DriveInfo.GetDrives()
				.Where(d => path == d.Name.TrimEnd('/') || path.StartsWith(d.Name.EndsWith("/") ? d.Name : d.Name + "/"))
				.OrderByDescending(d => d.Name.Length)
				.First();
			value = new NSString(volume.VolumeLabel);
			error = null;
			return true;
		}

		public override string ToString()
		{
			return AbsoluteString;
		}
	}

	public class NSUrlRequest : NSObject
	{
		public NSUrlRequest(NSUrl url)
		{
			Url = url;
		}

		public NSUrl Url { get; }
	}
}
