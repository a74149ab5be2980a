/*
 * Persists one per-user point for where the camera controls are placed, with 520, 40 as the
 * default.
 */
namespace Gui.Ps.Properties;
using System.Configuration;

internal sealed class Settings : ApplicationSettingsBase {
	public static Settings Default { get; } = (Settings)Synchronized(new Settings());

	[UserScopedSetting, DefaultSettingValue("520, 40")]
	public Point CameraControlsLocation { get => (Point)this["CameraControlsLocation"]; set => this["CameraControlsLocation"] = value; }
}
