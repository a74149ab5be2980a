/*
 * Declares how a camera error is handled and whether to reconnect afterwards.
 */
using Mars.quariVia.Ps.Camera;

namespace Mars.quariVia.Ps;

public interface ICameraErrorHanlder
{
	bool NeedsReconnect { get; }
	string Message { get; }
	void HandleError(CameraError error, Func<bool> isManualExpositionSupported);
}
