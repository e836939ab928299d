// Stand-in for macOS AppKit (its CoreGraphics geometry) as Xamarin.Mac shows it: there is no Mac here.
namespace CoreGraphics
{
	public struct CGPoint
	{
		public CGPoint (nfloat x, nfloat y)
		{
			X = x;
			Y = y;
		}

		public nfloat X, Y;
	}

	public struct CGSize
	{
		public CGSize (nfloat width, nfloat height)
		{
			Width = width;
			Height = height;
		}

		public nfloat Width, Height;
	}

	public struct CGRect
	{
		public CGRect (nfloat x, nfloat y, nfloat width, nfloat height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public nfloat X, Y, Width, Height;

		public override string ToString () => $"{{{X}, {Y}, {Width}, {Height}}}";
	}
}
