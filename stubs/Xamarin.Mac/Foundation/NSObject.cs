// Stand-in for Xamarin.Mac's Foundation (Apple's framework, not this product's code): the base of Objective-C objects.
namespace Foundation
{
	public class NSObject : System.IDisposable
	{
		public virtual void Dispose()
		{
		}
	}
}
