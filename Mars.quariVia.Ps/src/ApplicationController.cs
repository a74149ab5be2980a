/*
 * Connects one camera at a time to a frame-processing worker, restores saved shooting parameters
 * onto it, and copies parameter changes made on the camera back into saved settings. ConnectCamera
 * builds the camera, subscribes to its events, pushes saved parameters and only then hands it to
 * the worker. The camera field is cleared in CameraDisposed, which also decides through
 * CameraErrorHandler how the disconnect is reported. ConfigureWorker installs the processors and
 * forwards worker results as preview frames. Rotation changes hold the worker's SyncRoot lock, and
 * a capture registers a one-shot completion handler before it starts.
 */
using System;
using System.Drawing;
using System.Diagnostics.Contracts;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Mars.Common.Exeptions;
using Mars.quariVia.Core.Processing;
using Mars.quariVia.Core.Processors;
using Mars.quariVia.Core.Protection;
using Mars.quariVia.Ps.Properties;
using Mars.Common;
using Mars.Common.Interfaces;
using Mars.Common.Tools;
using Mars.quariVia.Core;
using Mars.quariVia.Ps.Camera;
using Mars.quariVia.Core.Properties;

namespace Mars.quariVia.Ps
{
	public class ApplicationController : ApplicationControllerBase
	{
        /// <summary>
        /// Null while no camera is connected; it is replaced in ConnectCamera and set to null only
        /// in CameraDisposed.
        /// </summary>
        private AbstractCamera camera;

	    private readonly Worker<CameraInfo, ImageInfo> worker;

		private readonly FaceDetector<ImageInfo> faceDetector; 
		private readonly RotateProcessor<ImageInfo> rotateProcessor;
		private readonly DemoTextProcessor<ImageInfo> demoTextProcessor;
		private readonly ExposureControlProcessor<ImageInfo> exposureControlProcessor;

		/// <summary>
		/// Mode of the capture in progress, saved by CaptureImage and read when the camera reports
		/// completion.
		/// </summary>
		private ApplicationMode captureMode;

        /// <summary>
        /// Raised once after saved parameters are pushed to the camera, and once after camera-side
        /// changes are copied into settings.
        /// </summary>
        private readonly Subject<Unit> cameraPropertyChanged;

        public ICameraErrorHanlder CameraErrorHandler { get; set; }

	    public IObservable<Unit> CameraPropertyChanged
	    {
            get { return cameraPropertyChanged; }
	    }

		public ApplicationController(Worker<CameraInfo, ImageInfo> worker)
		{
			faceDetector = new FaceDetector<ImageInfo>();
			rotateProcessor = new RotateProcessor<ImageInfo>();
			demoTextProcessor = new DemoTextProcessor<ImageInfo>();

			// Exposure control starts disabled and acts on preview frames only;
			// EnableExposureControl switches it.
			exposureControlProcessor = new ExposureControlProcessor<ImageInfo>
			                           	{
			                           		Mode = ProcessorMode.Preview,
			                           		IsEnabled = false
			                           	};

		    cameraPropertyChanged = new Subject<Unit>();

		    this.worker = worker;
            // On a profile change, saved parameters are re-sent to the connected camera.
            PSModuleAppSettings.ProfileChanged += ProfileChanged;
		}

		public override void ConnectCamera(ICameraInfo cameraInfo)
		{
			Contract.Requires<ArgumentNullException>(cameraInfo != null);

			// Connecting the camera that is already connected does nothing.
			if (camera != null && camera.InternalName == cameraInfo.InternalName)
                return;

			try
			{
                if (camera != null)
                {
                    // The old camera is disposed before the field is overwritten with the new one.
                    DisposeCamera();
                }

                camera = new PsCamera((CameraInfo)cameraInfo);
                SubscribeToCameraEvents();

				// Parameters are restored before the worker receives the camera.
				SendSavedParamsToCamera();
				camera.ControlRecPause = Settings.Default.ControlRecPause;
			
				worker.SetCamera(camera);

				Core.Properties.Settings.Default.CameraName = cameraInfo.InternalName;
				// The preview size is fixed at 320x240 for this camera type.
				PreviewFrameSize = new Size(320,240);

				OnCameraConnected(camera.DisplayName);
			}
            catch (MarsException)
			{
                // On a MarsException after the camera object exists, it is disposed. If
                // construction itself failed, the disconnect is reported directly.
                if (camera != null)
                {
                    DisposeCamera();
                }
                else
                {
                    OnCameraDisconnected();
                }
            }
		}

		private void SendSavedParamsToCamera()
		{
			// Change notifications are off while saved values are written. The Disposable turns
			// them back on when the block exits, even if a SetParam call throws.
			camera.EnableCameraChangeNotification(false);

		    using (new Disposable(() => camera.EnableCameraChangeNotification(true)))
		    {
				// An empty saved string means no value was stored, so that parameter is left as
				// the camera has it.
				if (Settings.Default.CPISOSpeed != "")
					camera.SetParam(ParametersData.ParametersId.ISOSpeed_id, Settings.Default.CPISOSpeed);

				if (Settings.Default.CPFocusingZone != "")
					camera.SetParam(ParametersData.ParametersId.FocusingZone_id, Settings.Default.CPFocusingZone);

				if (Settings.Default.CPExpComp != "")
					camera.SetParam(ParametersData.ParametersId.ExpComp_id, Settings.Default.CPExpComp);

				if (Settings.Default.CPFlashComp != "")
					camera.SetParam(ParametersData.ParametersId.FlashComp_id, Settings.Default.CPFlashComp);

				// Zoom is sent without an emptiness check.
				camera.SetParam(ParametersData.ParametersId.Zoom_id, Settings.Default.CPZoom);

				if (Settings.Default.CPMeteringType != "")
					camera.SetParam(ParametersData.ParametersId.MeteringType_id, Settings.Default.CPMeteringType);

				if (Settings.Default.CPResolution != "")
					camera.SetParam(ParametersData.ParametersId.Resolution_id, Settings.Default.CPResolution);

				if (Settings.Default.CPImageQuality != "")
					camera.SetParam(ParametersData.ParametersId.ImageQuality_id, Settings.Default.CPImageQuality);

				if (Settings.Default.CPWhiteBalance != "")
					camera.SetParam(ParametersData.ParametersId.WhiteBalance_id, Settings.Default.CPWhiteBalance);

				if (Settings.Default.CPFlashMode != "")
					camera.SetParam(ParametersData.ParametersId.FlashMode_id, Settings.Default.CPFlashMode);

				if (Settings.Default.CPAV != "")
					camera.SetParam(ParametersData.ParametersId.Av_id, Settings.Default.CPAV);

				if (Settings.Default.CPTV != "")
					camera.SetParam(ParametersData.ParametersId.Tv_id, Settings.Default.CPTV);

				if (Settings.Default.CPRedEyeCorr != "")
				{
					// One saved red-eye value drives both the red-eye compensation and the red-eye
					// lamp parameters.
					camera.SetParam(ParametersData.ParametersId.RedEyeComp_id, Settings.Default.CPRedEyeCorr);
					camera.SetParam(ParametersData.ParametersId.RedEyeLamp_id, Settings.Default.CPRedEyeCorr);
				}

                // One notification covers the whole batch of restored parameters.
                cameraPropertyChanged.OnNext(Unit.Default);
		    }
		}

        private void SubscribeToCameraEvents()
        {
			camera.Disposed += CameraDisposed;
			camera.ShootButtonPressed += CameraShootButtonPressed;
			camera.ParametersData.PropertyChangedByCamera += PropertyChangedByCamera;
        }

	    private void UnsubscribeFromCameraEvents()
        {
			camera.Disposed -= CameraDisposed;
			camera.ShootButtonPressed -= CameraShootButtonPressed;
			camera.ParametersData.PropertyChangedByCamera -= PropertyChangedByCamera;
        }

		/// <summary>
		/// Вызывается всякий раз, когда параметры камеры изменяются во время работы программы.
		/// </summary>
		private void PropertyChangedByCamera(object sender, EventArgs eventArgs)
		{
			Settings.Default.CPZoom = camera.ParametersData.Zoom_Gui;
			Settings.Default.CPMeteringType = camera.ParametersData.MeteringType_Gui;
			Settings.Default.CPImageQuality = camera.ParametersData.ImageQuality_Gui;
			Settings.Default.CPWhiteBalance = camera.ParametersData.WhiteBalance_Gui;
			Settings.Default.CPISOSpeed = camera.ParametersData.ISOSpeed_Gui;
			Settings.Default.CPFocusingZone = camera.ParametersData.FocusingZone_Gui;
			Settings.Default.CPFlashMode = camera.ParametersData.FlashMode_Gui;
			Settings.Default.CPRedEyeCorr = camera.ParametersData.RedEyeCorr_Gui;

			// These five reads are guarded one by one. A read that throws keeps the previously
			// saved value, and the other fields are still copied and saved.
			try { Settings.Default.CPResolution = camera.ParametersData.Resolution_Gui; }
			catch {}

			try { Settings.Default.CPAV = camera.ParametersData.Av_Gui; }
			catch {}

			try { Settings.Default.CPTV = camera.ParametersData.Tv_Gui; }
			catch {}

			try { Settings.Default.CPExpComp = camera.ParametersData.ExpComp_Gui; }
			catch {}

			try { Settings.Default.CPFlashComp = camera.ParametersData.FlashComp_Gui; }
			catch {}

			// Settings are persisted before listeners are notified.
			Settings.Default.Save();

            cameraPropertyChanged.OnNext(Unit.Default);
		}

		private void DisposeCamera()
		{
			if (camera != null)
			{
                camera.Dispose();
			}
		}

		private void CameraDisposed(object sender, EventArgs<CameraError> e)
		{
			UnsubscribeFromCameraEvents();

            // The lambda reads camera lazily, so it runs while the field still refers to the
            // disposed camera, before it is cleared below.
            CameraErrorHandler.HandleError(e.Data, () => camera.ParametersData.IsManualExpositionSupported);
		
			camera = null;
			// Whether a reconnect is needed, and the message shown, come from the error handler's
			// result.
			OnCameraDisconnected(CameraErrorHandler.NeedsReconnect, CameraErrorHandler.Message);
		}

        private void CameraShootButtonPressed(object sender, EventArgs e)
        {
			OnImageCaptureRequested();
        }

		public override string CurrentCameraName
		{
			// Returns null while no camera is connected.
			get { return camera == null ? null : camera.DisplayName; }
		}

		public override bool IsCameraConnected
		{
			get { return camera != null; }
		}

		public AbstractCamera Camera
		{
			get { return camera; }
		}

		public override void ConfigureWorker()
		{
			ApplyRotationSettings();
			SetDetectorOptions();

			// Rotation applies to both preview frames and final captured images.
			rotateProcessor.Mode = ProcessorMode.Preview | ProcessorMode.Final;

			worker.AddProcessor(rotateProcessor);
			worker.AddProcessor(faceDetector);
			worker.AddProcessor(exposureControlProcessor);

			// The demo caption is added only in demo mode and is drawn on realtime frames.
			if (ProtectionStatus.DemoMode)
			{
				demoTextProcessor.Mode = ProcessorMode.Realtime;
				demoTextProcessor.Text = string.Format(TxtRes.DemoText, AppInfo.ProductName);
				worker.AddProcessor(demoTextProcessor);
			}

			worker.NewResult += WorkerNewResult;
		}

        private void WorkerNewResult(Bitmap previewframe, ImageInfo imageinfo)
		{
            // Listeners get their own Bitmap copy, not the worker's instance.
            OnNewPreviewFrame((Bitmap)previewframe.Clone());
		}

		public override void Stop()
		{
			// The worker is detached before the camera is disposed.
			worker.SetCamera(null);
			DisposeCamera();
		}

		public override void Pause()
		{
			if (camera != null)
				camera.FreezePreview(true);
		}

		public override void Resume()
		{
			if (camera != null)
				camera.FreezePreview(false);
		}

		public override bool CaptureImage(ApplicationMode mode)
		{
			// Returns true at once when there is no camera. False means a capture has started and
			// its result will arrive through OnCaptureCompleted.
			if (camera == null)
				return true;

			captureMode = mode;

            // The handler is attached before Capture is called so the completion is not missed.
            // Take(1) detaches it after the first event.
            Observable.FromEventPattern<CaptureCompletedEventArgs>(
                    handler => camera.CaptureCompleted += handler,
                    handler => camera.CaptureCompleted -= handler)
                .Take(1)
                .Subscribe(x => CameraOnCaptureCompleted(x.EventArgs));
			camera.Capture();
			return false;
		}

        private void CameraOnCaptureCompleted(CaptureCompletedEventArgs e)
		{
			// The demo-text processor is enabled before the captured file is processed.
			demoTextProcessor.IsEnabled = true;
			var result = worker.ProcessCaptured(e.FileName, captureMode);
			OnCaptureCompleted(result);
		}		

		public override void ApplyRotationSettings()
		{
			lock (worker.SyncRoot)
			{
				// Every rotation change clears the face detector's previous result while the
				// worker lock is held.
				faceDetector.ResetResult();
				rotateProcessor.RotateFlip = Core.Properties.Settings.Default.Rotation;
			}
		}

		public override void RotateLeft()
		{
			lock (worker.SyncRoot)
			{
				faceDetector.ResetResult();
				rotateProcessor.RotateLeft();
				// The rotation is read back from the processor and saved, so it can be reapplied
				// by ApplyRotationSettings.
				Core.Properties.Settings.Default.Rotation = rotateProcessor.RotateFlip;
			}
		}

		public override void RotateRight()
		{
			lock (worker.SyncRoot)
			{
				faceDetector.ResetResult();
				rotateProcessor.RotateRight();
				Core.Properties.Settings.Default.Rotation = rotateProcessor.RotateFlip;
			}
		}

		public override void RotationReset()
		{
			lock (worker.SyncRoot)
			{
				faceDetector.ResetResult();
				rotateProcessor.ResetRotation();
				Core.Properties.Settings.Default.Rotation = rotateProcessor.RotateFlip;
			}
		}

		public override void UpdateAeAf()
		{
			camera.UpdateAeAf();
		}

		/// <summary>
		/// These members read the camera directly and expect a connected camera.
		/// </summary>
		public int MaxZoom
		{
			get { return camera.ParametersData.MaxZoom; }
		}

		public int Zoom
		{
			get
			{
                return camera.ParametersData.Zoom_Gui;
			}
			set
			{
                camera.SetParam(ParametersData.ParametersId.Zoom_id, value);
			}
		}
        
        public ParametersData.BatteryLevel BatteryLevel
        {
            get { return camera.ParametersData.BatteryLevel_Gui; }
        }

		private void ProfileChanged(object sender, EventArgs<string> args)
		{
			if (camera != null)
				SendSavedParamsToCamera();
		}

		public override void SetDetectorOptions()
		{
			var settings = Core.Properties.Settings.Default;

			faceDetector.FaceTrackingSpeed = settings.FaceTrackingSpeed;
			// Face tracking runs only when detection, tracking and image processing are all
			// enabled in settings.
			faceDetector.IsEnabled = settings.EnableFaceDetection && settings.EnableFaceTracking && settings.EnableImageProcessing;
		}

		public override void EnableExposureControl(bool enable)
		{
			exposureControlProcessor.IsEnabled = enable;
		}
	}
}
