/*
 * Defines the shared core: application constants and modes, a camera-list base with a CameraReady
 * stream, and a controller base whose Subjects are its output streams. Subclasses push into those
 * streams through the protected On… helpers. OnNext runs on the caller's thread, so subscribers
 * such as the presenter observe on the UI scheduler.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Subjects;
using Mars.Common.Interfaces;
using Mars.quariVia.Core.Properties;

namespace Mars.quariVia.Core;

public interface IService
{
}

public class ServiceMetaAttribute : Attribute
{
	public bool RegisterSelf { get; set; }
}

public static class AppInfo
{
	public const string ProductName = "quariVia";
	public const bool IsCapture = true;
}

public enum ApplicationMode
{
	File,
	Twain
}

public abstract class CameraListBase
{
	protected Subject<bool> cameraFound = new();
	protected Subject<Unit> cameraReady = new();

	/// <summary>
	/// Exposed only as an observable, so subscribers cannot push into it.
	/// </summary>
	public IObservable<Unit> CameraReady => cameraReady;

	public abstract ReadOnlyCollection<ICameraInfo> Get();
}

public abstract class ApplicationControllerBase
{
	public Subject<string> CameraConnected { get; } = new();
	public Subject<Tuple<bool, string>> CameraDisconnected { get; } = new();
	public Subject<Unit> ImageCaptureRequested { get; } = new();
	public Subject<Bitmap> NewPreviewFrame { get; } = new();
	public Subject<Bitmap> CaptureCompleted { get; } = new();
	public Size PreviewFrameSize { get; protected set; }

	public abstract string CurrentCameraName { get; }
	public abstract bool IsCameraConnected { get; }
	public abstract void ConnectCamera(ICameraInfo cameraInfo);
	public abstract void ConfigureWorker();
	public abstract void Stop();
	public abstract void Pause();
	public abstract void Resume();
	public abstract bool CaptureImage(ApplicationMode mode);
	public abstract void ApplyRotationSettings();
	public abstract void RotateLeft();
	public abstract void RotateRight();
	public abstract void RotationReset();
	public abstract void UpdateAeAf();
	public abstract void SetDetectorOptions();
	public abstract void EnableExposureControl(bool enable);

	protected void OnCameraConnected(string name) => CameraConnected.OnNext(name);
	/// <summary>
	/// This form reports a disconnect that needs no reconnect and uses the no-camera status text.
	/// </summary>
	protected void OnCameraDisconnected() => OnCameraDisconnected(false, Resources.Status_NoCamera);
	/// <summary>
	/// When needsReconnect is true, the presenter reconnects at once; in either case the message
	/// goes to the status bar.
	/// </summary>
	protected void OnCameraDisconnected(bool needsReconnect, string message) => CameraDisconnected.OnNext(Tuple.Create(needsReconnect, message));
	protected void OnImageCaptureRequested() => ImageCaptureRequested.OnNext(Unit.Default);
	protected void OnNewPreviewFrame(Bitmap frame) => NewPreviewFrame.OnNext(frame);
	protected void OnCaptureCompleted(Bitmap image) => CaptureCompleted.OnNext(image);
}
