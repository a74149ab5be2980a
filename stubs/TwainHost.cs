// Stand-in for the TWAIN application: saves each image it gets as a PNG in PS_TWAIN_DIR.
namespace Gui.Ps;
using System.Drawing.Imaging;

internal static class TwainHost {
	public static void Transfer(Bitmap image) {
		var folder = Directory.CreateDirectory(Environment.GetEnvironmentVariable("PS_TWAIN_DIR") ?? Path.Combine(Path.GetTempPath(), "ps-twain"));
		image.Save(Path.Combine(folder.FullName, DateTime.Now.Ticks + ".png"), ImageFormat.Png);
	}
}
