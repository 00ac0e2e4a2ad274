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
		/// Answers NSURLVolumeNameKey: the name of the volume holding the file, a plain name as macOS gives ("Macintosh HD"):
		/// the last part of its mount point, or for the root the device mounted there ("/dev/vda" gives "vda"); Mono's own
		/// label of a volume is its mount point. A file that does not exist gives NSFileReadNoSuchFileError (260).
		/// </summary>
		public bool TryGetResource(NSString key, out NSObject value, out NSError error)
		{
			// Any key but NSURLVolumeNameKey throws in this stub, whereas macOS answers many
			// resource keys.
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
			value = new NSString(VolumeName(volume.Name.TrimEnd('/')));
			error = null;
			return true;
		}

		private static string VolumeName(string mountPoint)
		{
			var name = System.IO.Path.GetFileName(mountPoint);
			if (name.Length == 0 && File.Exists("/proc/mounts"))
			{
				var device = File.ReadAllLines("/proc/mounts").Select(line => line.Split(' ')).LastOrDefault(fields => fields.Length > 1 && fields[1] == "/");
				name = device == null ? string.Empty : System.IO.Path.GetFileName(device[0].TrimEnd('/'));
			}
			return name.Length == 0 ? "root" : name;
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
