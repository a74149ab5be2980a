/*
 * Runs camera frames and captured files through an ordered chain of processors. Worker listens to
 * one camera's NewFrame at a time, passes each frame through the chain in Preview mode, then
 * raises NewResult. ProcessCaptured runs a saved capture through the chain in Final mode. Both
 * paths hold SyncRoot, so preview and capture processing never overlap.
 */
using Mars.Common.Interfaces;
using Mars.quariVia.Core.Processing;

namespace Mars.quariVia.Core.Processing
{
	[Flags]
	public enum ProcessorMode
	{
		Preview = 1,
		Final = 2,
		Realtime = 4
	}

	public abstract class Processor<TImage>
	{
		public ProcessorMode Mode { get; set; } = ProcessorMode.Preview;
		public bool IsEnabled { get; set; } = true;

		public abstract Bitmap Process(Bitmap image, TImage imageInfo);
	}

	public class Worker<TInfo, TImage>
	{
		private readonly List<Processor<TImage>> processors = new();
		private ICamera<TInfo, TImage> camera;

		public object SyncRoot { get; } = new();

		public event Action<Bitmap, TImage> NewResult;

		public void SetCamera(ICamera<TInfo, TImage> value)
		{
			if (camera != null)
				camera.NewFrame -= CameraNewFrame;
			if ((camera = value) != null)
				camera.NewFrame += CameraNewFrame;
		}

		public void AddProcessor(Processor<TImage> processor) => processors.Add(processor);

		public Bitmap ProcessCaptured(string fileName, ApplicationMode mode)
		{
			using (var image = Image.FromFile(fileName))
				return Run(new Bitmap(image), default, ProcessorMode.Final);
		}

		private void CameraNewFrame(object sender, NewFrameEventArgs<TInfo, TImage> e) => NewResult?.Invoke(Run(e.Frame, e.ImageInfo, ProcessorMode.Preview), e.ImageInfo);

		private Bitmap Run(Bitmap image, TImage info, ProcessorMode mode)
		{
			lock (SyncRoot)
			{
				foreach (var processor in processors)
					if (processor.IsEnabled && (processor.Mode & (mode | ProcessorMode.Realtime)) != 0)
						image = processor.Process(image, info);
				return image;
			}
		}
	}
}

namespace Mars.quariVia.Core.Processors
{
	public class RotateProcessor<TImage> : Processor<TImage>
	{
		public RotateFlipType RotateFlip { get; set; }

		public void RotateLeft() => Turn(3);

		public void RotateRight() => Turn(1);

		public void ResetRotation() => RotateFlip = RotateFlipType.RotateNoneFlipNone;

		/// <summary>
		/// The low two bits hold clockwise quarter turns and bit 4 holds the X flip. Rotate90FlipX
		/// (5) turned right gives 6, Rotate180FlipX, and Rotate270FlipNone (3) wraps to 0. Turning
		/// left adds three quarters.
		/// </summary>
		private void Turn(int quarters) => RotateFlip = (RotateFlipType)(((int)RotateFlip + quarters) % 4 | (int)RotateFlip & 4);

		public override Bitmap Process(Bitmap image, TImage imageInfo)
		{
			image.RotateFlip(RotateFlip);
			return image;
		}
	}

	public class DemoTextProcessor<TImage> : Processor<TImage>
	{
		public string Text { get; set; }

		public override Bitmap Process(Bitmap image, TImage imageInfo)
		{
			using (var graphics = Graphics.FromImage(image))
				graphics.DrawString(Text, new Font(FontFamily.GenericSansSerif, image.Height / 16f, FontStyle.Bold), Brushes.Yellow, 4, image.Height / 2f);
			return image;
		}
	}

	public class ExposureControlProcessor<TImage> : Processor<TImage>
	{
		public override Bitmap Process(Bitmap image, TImage imageInfo)
		{
			for (var y = 0; y < image.Height; y++)
				for (var x = 0; x < image.Width; x++)
					if (image.GetPixel(x, y).GetBrightness() > 0.98)
						image.SetPixel(x, y, Color.Red);
			return image;
		}
	}
}
