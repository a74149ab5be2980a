/*
 * Persists per-user core preferences: the chosen camera, rotation, face detection and tracking
 * options, image processing, and whether the camera settings window is open.
 */
using System.Configuration;
using System.Runtime.CompilerServices;

namespace Mars.quariVia.Core.Properties;

public sealed class Settings : ApplicationSettingsBase
{
	public static Settings Default { get; } = (Settings)Synchronized(new Settings());

	[UserScopedSetting] public string CameraName { get => Get<string>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("RotateNoneFlipNone")] public RotateFlipType Rotation { get => Get<RotateFlipType>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("0.3")] public double FaceTrackingSpeed { get => Get<double>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("True")] public bool EnableFaceDetection { get => Get<bool>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("False")] public bool EnableFaceTracking { get => Get<bool>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("True")] public bool EnableImageProcessing { get => Get<bool>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("False")] public bool CameraSettingsVisible { get => Get<bool>(); set => Set(value); }

	/// <summary>
	/// CallerMemberName supplies the calling property's name, so each property reads and writes the
	/// setting of the same name; renaming a property changes its stored key.
	/// </summary>
	private T Get<T>([CallerMemberName] string name = null) => (T)this[name];

	private void Set(object value, [CallerMemberName] string name = null) => this[name] = value;
}
