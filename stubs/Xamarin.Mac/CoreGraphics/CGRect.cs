// Stand-in for Xamarin.Mac's CoreGraphics (macOS only; not this product's code): rectangles and sizes.
namespace CoreGraphics
{
	public struct CGRect
	{
		public CGRect(double x, double y, double width, double height)
		{
			X = x;
			Width = width;
			Height = height;
		}

		public double X { get; }

		public double Width { get; }

		public double Height { get; }
	}

	public struct CGSize
	{
		public double Width { get; set; }

		public double Height { get; set; }
	}
}
