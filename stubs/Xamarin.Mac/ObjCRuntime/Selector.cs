// Stand-in for Xamarin.Mac's ObjCRuntime (macOS only; not this product's code): a selector is the name of a method
// exported to Objective-C (see NSObject.PerformSelector).
namespace ObjCRuntime
{
	public class Selector
	{
		public Selector(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}
}
