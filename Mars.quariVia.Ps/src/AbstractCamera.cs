/*
 * Provides a base for camera implementations: subclasses supply capture, parameter, preview and
 * camera-info operations, and report back through the protected helpers OnCaptureCompleted,
 * OnDisposed, OnShootButtonPressed and CallNewFrame, which raise the matching public events. Each
 * event starts with an empty handler attached, so the helpers can invoke it without checking for
 * null even when nobody has subscribed.
 */
using System;
using System.Drawing;
using Mars.Common.Interfaces;
using Mars.Common.Tools;
using Mars.quariVia.Ps.Camera;

namespace Mars.quariVia.Ps
{
    public abstract class AbstractCamera : ICamera<CameraInfo, ImageInfo>, IDisposable
    {
        protected bool cameraChangeNotificationEnabled = true;

        public abstract void Capture();

        public abstract string DisplayName { get; }

        public abstract string InternalName { get; }

        public abstract void Dispose();

        public abstract void UpdateAeAf();

        public abstract void SetParam(ParametersData.ParametersId id, object value);

        public abstract void FreezePreview(bool freeze);

        public abstract void GetCameraInfo(out string camModel, out string firmwareVer, out string chdkVer);

        public abstract void EnableCameraChangeNotification(bool enable);

        public event EventHandler<CaptureCompletedEventArgs> CaptureCompleted = (s, e) => { };

        protected void OnCaptureCompleted(string fileName, Exception error)
        {
            // Subscribers receive this camera as sender; fileName and error are passed through
            // unchanged.
            CaptureCompleted(this, new CaptureCompletedEventArgs(fileName, error));
        }

        public event EventHandler<EventArgs<CameraError>> Disposed = (s, e) => { };

        protected void OnDisposed()
        {
            // The current CameraError value is sent as the event data, so a subclass must set
            // CameraError before calling OnDisposed for subscribers to see it.
            Disposed(this, new EventArgs<CameraError> { Data =  CameraError});
        }

        public event EventHandler ShootButtonPressed = (s, e) => { };

        protected void OnShootButtonPressed()
        {
            ShootButtonPressed(this, EventArgs.Empty);
        }

        protected CameraError CameraError { get; set; }

        public ParametersData ParametersData { get; protected set; }

        #region ICamera Members

        public void Init(CameraInfo info)
        {
        }

        public event EventHandler<NewFrameEventArgs<CameraInfo, ImageInfo>> NewFrame = (s, e) => { };

        public event EventHandler<PlayingStartedEventArgs<CameraInfo, ImageInfo>> PlayingStarted = (s, e) => { };

        public event EventHandler<PlayingFinishedEventArgs<CameraInfo, ImageInfo>> PlayingFinished = (s, e) => { };

        #endregion

        #region ICameraControl Members

        public void Start() { }

        public void Stop() { }

        public bool IsRunning { get; set; }

        public bool ControlRecPause { get; set; }

        #endregion

        protected void CallNewFrame(ICamera<CameraInfo, ImageInfo> sender, Bitmap frame, ImageInfo imageInfo)
        {
            // The event sender is always this object, while the Camera property carries the sender
            // argument, so the two can differ if a subclass passes another camera.
            NewFrame(this, new NewFrameEventArgs<CameraInfo, ImageInfo> { Camera = sender, Frame = frame, ImageInfo = imageInfo});
        }
    }
}
