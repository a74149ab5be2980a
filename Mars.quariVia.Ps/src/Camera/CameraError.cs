/*
 * Error codes for camera operations; None is zero, so an uninitialised value reads as None.
 */
namespace Mars.quariVia.Ps.Camera
{
    public enum CameraError
    {
        None,
        FatalError,
        IncorrectMode,
        NotEnoughDiskSpace,
        OldPSModule,
        LowBatteryLevel
    };
}
