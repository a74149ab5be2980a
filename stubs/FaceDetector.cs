// Stand-in for the face detector (none is served for x86 and Arm): tracks the box of skin-coloured pixels.
using Mars.quariVia.Core.Processing;

namespace Mars.quariVia.Core.Processors;

public class FaceDetector<TImage> : Processor<TImage> {
	private RectangleF? box;

	public double FaceTrackingSpeed { get; set; }

	public void ResetResult() => this.box = null;

	public override Bitmap Process(Bitmap image, TImage imageInfo) {
		var face = RectangleF.Empty;
		for (var y = 0; y < image.Height; y += 2)
			for (var x = 0; x < image.Width; x += 2) {
				var c = image.GetPixel(x, y);
				if (c.R - c.G > 15 && c.G - c.B > 15)
					face = face.IsEmpty ? new RectangleF(x, y, 1, 1) : RectangleF.Union(face, new RectangleF(x, y, 1, 1));
			}
		if (face.IsEmpty) return image;
		face.Inflate(face.Width / 2, face.Height / 2);
		var b = this.box ?? face;
		var k = (float)this.FaceTrackingSpeed;
		this.box = b = new RectangleF(b.X + (face.X - b.X) * k, b.Y + (face.Y - b.Y) * k, b.Width + (face.Width - b.Width) * k, b.Height + (face.Height - b.Height) * k);
		var crop = Rectangle.Intersect(Rectangle.Round(b), new Rectangle(Point.Empty, image.Size));
		return crop.IsEmpty ? image : image.Clone(crop, image.PixelFormat);
	}
}
