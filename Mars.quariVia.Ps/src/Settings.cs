/*
 * Stores per-user camera parameter values in CP-prefixed settings and groups them into named
 * profiles. Each profile is a text file of name=value lines in the user's application data folder.
 * Setting PSModuleAppSettings.Profile saves the current CP values to the old profile's file and
 * loads the new profile's file if it exists. It then saves the settings and raises ProfileChanged.
 */
using System.Configuration;
using System.Runtime.CompilerServices;
using Mars.Common.Tools;

namespace Mars.quariVia.Ps;

internal sealed class Settings : ApplicationSettingsBase
{
	public static Settings Default { get; } = (Settings)Synchronized(new Settings());

	[UserScopedSetting, DefaultSettingValue("Default")] public string Profile { get => Get<string>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("False")] public bool ControlRecPause { get => Get<bool>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("0")] public int CPZoom { get => Get<int>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("")] public string CPISOSpeed { get => Get<string>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("")] public string CPFocusingZone { get => Get<string>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("")] public string CPExpComp { get => Get<string>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("")] public string CPFlashComp { get => Get<string>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("")] public string CPMeteringType { get => Get<string>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("")] public string CPResolution { get => Get<string>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("")] public string CPImageQuality { get => Get<string>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("")] public string CPWhiteBalance { get => Get<string>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("")] public string CPFlashMode { get => Get<string>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("")] public string CPAV { get => Get<string>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("")] public string CPTV { get => Get<string>(); set => Set(value); }
	[UserScopedSetting, DefaultSettingValue("")] public string CPRedEyeCorr { get => Get<string>(); set => Set(value); }

	private T Get<T>([CallerMemberName] string name = null) => (T)this[name];

	private void Set(object value, [CallerMemberName] string name = null) => this[name] = value;
}

public static class PSModuleAppSettings
{
	/// <summary>
	/// Starts with an empty handler, so it can be raised without a null check.
	/// </summary>
	public static event EventHandler<EventArgs<string>> ProfileChanged = (s, e) => { };

	public static string Profile
	{
		get { return Settings.Default.Profile; }
		set
		{
			var settings = Settings.Default;
			var names = settings.Properties.Cast<SettingsProperty>().Select(p => p.Name).Where(n => n.StartsWith("CP"));
			// Creates the profiles folder before any profile file is written.
			Directory.CreateDirectory(Path.GetDirectoryName(FileOf(value)));
			// The current values are written before Profile changes, so they go into the outgoing
			// profile's file; choosing the same profile writes it and then reads it straight back.
			File.WriteAllLines(FileOf(settings.Profile), names.Select(n => n + "=" + settings[n]));
			if (File.Exists(FileOf(value)))
				foreach (var pair in File.ReadAllLines(FileOf(value)).Select(l => l.Split(new[] { '=' }, 2)))
					settings[pair[0]] = Convert.ChangeType(pair[1], settings.Properties[pair[0]].PropertyType);
			settings.Profile = value;
			settings.Save();
			ProfileChanged(null, new EventArgs<string> { Data = value });
		}
	}

	/// <summary>
	/// The default profile Default maps to quariVia/profiles/Default.txt under the roaming
	/// application data folder.
	/// </summary>
	private static string FileOf(string profile) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "quariVia", "profiles", profile + ".txt");
}
