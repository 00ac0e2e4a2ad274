// Stand-in for Xamarin.Mac's Foundation (macOS only; not this product's code): the plain value objects the client
// passes around (strings, null, errors, dictionaries, notifications, coders).
namespace Foundation
{
	public class NSString : NSObject
	{
		private readonly string _value;

		public NSString(string str)
		{
			_value = str;
		}

		public override string ToString()
		{
			return _value;
		}
	}

	public class NSNull : NSObject
	{
	}

	public class NSError : NSObject
	{
		public NSError(NSString domain, nint code)
		{
			Code = code;
		}


		public nint Code { get; }
	}

	public class NSDictionary : NSObject
	{
	}

	public class NSNotification : NSObject
	{
	}

	public class NSCoder : NSObject
	{
	}
}
