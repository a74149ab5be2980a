/*
 * Turns a camera error into a user message and two results that the caller reads afterwards: a
 * status text, and whether to try reconnecting. Each call first resets both results, so nothing
 * carries over from an earlier error.
 */
namespace Gui.Ps {
    using System;
    using Mars.Common;
    using Mars.quariVia.Core;
    using Mars.quariVia.Core.Properties;
    using Mars.quariVia.Core.Services;
    using Mars.quariVia.Ps;
    using Mars.quariVia.Ps.Camera;
    using Resources = Gui.Ps.Properties.Resources;

    public class CameraErrorHanlder : ICameraErrorHanlder, IService {
        private readonly IMessagingService messaging;

        public CameraErrorHanlder(IMessagingService messaging) {
            this.messaging = messaging;
        }

        public bool NeedsReconnect { get; private set; }
        public string Message { get; private set; }

        public void HandleError(CameraError error, Func<bool> isManualExpositionSupported) {
            Message = Mars.quariVia.Core.Properties.Resources.Status_NoCamera;
            NeedsReconnect = false;

            // An error value with no case here shows no message and leaves Message as the
            // no-camera status and NeedsReconnect false.
            switch (error) {
                case CameraError.FatalError:
                    messaging.Error(Resources.Camera_FatalError);
                    break;
                case CameraError.IncorrectMode:
                    // Because && short-circuits, the delegate runs only in capture mode, and the
                    // extended text appears only when it also returns true; the dialog's result
                    // becomes NeedsReconnect.
                    NeedsReconnect = messaging.ErrorDialog(AppInfo.IsCapture && isManualExpositionSupported() ? Resources.Camera_IncorrectCameraModeExt : Resources.Camera_IncorrectCameraMode);
                    break;
                case CameraError.NotEnoughDiskSpace:
                    // Only this case replaces the default no-camera status text.
                    Message = Resources.Status_NoFreeDiskSpace;
                    NeedsReconnect = messaging.ErrorDialog(Resources.NoFreeDiskSpace);
                    break;
                case CameraError.OldPSModule:
                    messaging.Error(Resources.Camera_ErrorOldPSModule);
                    break;
                case CameraError.LowBatteryLevel:
                    messaging.Error(Resources.Camera_ErrorLowBatteryLevel);
                    break;
            }
        }
    }
}
