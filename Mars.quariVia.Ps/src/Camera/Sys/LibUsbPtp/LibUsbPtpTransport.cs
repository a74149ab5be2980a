/*
 * Moves raw PTP bytes over USB: writes go to endpoint 2 and reads come from endpoint 1, each with
 * a 5-second timeout, and any transfer error throws MarsException.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Mars.Common.Exeptions;

namespace Mars.quariVia.Ps.Camera.Sys.LibUsbPtp;

internal class LibUsbPtpTransport : IPTPTransport
{
	private readonly UsbDevice device;

	public LibUsbPtpTransport(UsbDevice device)
	{
		this.device = device;
	}

	public void Write(byte[] buffer)
	{
		if (device.OpenEndpointWriter(WriteEndpointID.Ep02).Write(buffer, 5000, out _) != ErrorCode.None)
			throw new MarsException("USB write failed");
	}

	public byte[] Read(uint length)
	{
		var buffer = new byte[length];
		if (device.OpenEndpointReader(ReadEndpointID.Ep01).Read(buffer, 5000, out var read) != ErrorCode.None)
			throw new MarsException("USB read failed");
		// Trimmed to the bytes actually read, so callers see the real container length.
		Array.Resize(ref buffer, read);
		return buffer;
	}
}
