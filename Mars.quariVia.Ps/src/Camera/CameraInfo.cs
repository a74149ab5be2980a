/*
 * Describes a connected camera and the values it reports. CameraInfo pairs a USB device with an
 * internal name and takes the display name from the device's registry entry. ParametersData keeps
 * parameter strings by id; the camera code fills and updates them and raises
 * PropertyChangedByCamera through OnPropertyChangedByCamera.
 */
using LibUsbDotNet;
using Mars.Common.Interfaces;

namespace Mars.quariVia.Ps.Camera;

public class CameraInfo : ICameraInfo
{
	public UsbDevice usbDevice;

	public CameraInfo(UsbDevice usbDevice, string name)
	{
		this.usbDevice = usbDevice;
		InternalName = name;
	}

	public string InternalName { get; }

	public string DisplayName => usbDevice.UsbRegistryInfo.FullName;
}

public class ImageInfo
{
}

public class ParametersData
{
	/// <summary>
	/// The order matters: PsCamera maps device property code 0xD000 plus the enum value to an id,
	/// so ISOSpeed_id is 0xD000 and RedEyeLamp_id is 0xD00D.
	/// </summary>
	public enum ParametersId
	{
		ISOSpeed_id, FocusingZone_id, ExpComp_id, FlashComp_id, Zoom_id, MeteringType_id, Resolution_id,
		ImageQuality_id, WhiteBalance_id, FlashMode_id, Av_id, Tv_id, RedEyeComp_id, RedEyeLamp_id
	}

	public enum BatteryLevel
	{
		/// <summary>
		/// Empty must stay the first value (0), because PsCamera treats a parsed battery level of 0
		/// as a low-battery error.
		/// </summary>
		Empty, Low, Half, Full
	}

	internal readonly Dictionary<ParametersId, string> Values = new();

	public event EventHandler PropertyChangedByCamera;

	public int MaxZoom { get; internal set; }
	public bool IsManualExpositionSupported { get; internal set; }
	public BatteryLevel BatteryLevel_Gui { get; internal set; }
	/// <summary>
	/// These getters index the dictionary directly and throw KeyNotFoundException for a parameter
	/// the camera never reported; TryGet does not throw.
	/// </summary>
	public int Zoom_Gui => int.Parse(Values[ParametersId.Zoom_id]);
	public string ISOSpeed_Gui => Values[ParametersId.ISOSpeed_id];
	public string FocusingZone_Gui => Values[ParametersId.FocusingZone_id];
	public string ExpComp_Gui => Values[ParametersId.ExpComp_id];
	public string FlashComp_Gui => Values[ParametersId.FlashComp_id];
	public string MeteringType_Gui => Values[ParametersId.MeteringType_id];
	public string Resolution_Gui => Values[ParametersId.Resolution_id];
	public string ImageQuality_Gui => Values[ParametersId.ImageQuality_id];
	public string WhiteBalance_Gui => Values[ParametersId.WhiteBalance_id];
	public string FlashMode_Gui => Values[ParametersId.FlashMode_id];
	public string Av_Gui => Values[ParametersId.Av_id];
	public string Tv_Gui => Values[ParametersId.Tv_id];
	public string RedEyeCorr_Gui => Values[ParametersId.RedEyeComp_id];

	public bool TryGet(ParametersId id, out string value) => Values.TryGetValue(id, out value);

	internal void OnPropertyChangedByCamera() => PropertyChangedByCamera?.Invoke(this, EventArgs.Empty);
}
