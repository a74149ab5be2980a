/*
 * Defines the main window and the interfaces other code uses to reach it: a main panel holding a
 * zooming preview, a menu strip, and a status strip with status and battery labels.
 */
using Mars.quariVia.Core.Services;
using Mars.quariVia.Core.UI.InfoBar;

namespace Mars.quariVia.Core.UI
{
	public interface IMainForm
	{
		Panel MainPanel { get; }
	}

	public interface ICameraSettingsUI
	{
		IObservable<bool> FormVisible { get; }
		void Show();
		void Close();
		void SetLocked(bool locked);
		void SetVisible(bool visible);
	}

	public interface IQuariViaCommandsHandler
	{
		void ToggleCameraSettings();
		void CaptureToTwain();
		void CaptureToFile();
	}

	public class MainForm : Form, IMainForm, IInfoBarControls, IMessagingService
	{
		public MainForm()
		{
			Text = AppInfo.ProductName;
			MainPanel.Controls.Add(Preview);
			// MainPanel is added first, so during docking the menu and status strips take their
			// edges and the fill panel gets the remaining space.
			Controls.AddRange(new Control[] { MainPanel, MainMenuStrip = new MenuStrip(), new StatusStrip { Items = { Status, BatteryLevelStatus } } });
		}

		public Panel MainPanel { get; } = new() { Dock = DockStyle.Fill };
		public PictureBox Preview { get; } = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
		public ToolStripStatusLabel Status { get; } = new() { Spring = true };
		public ToolStripStatusLabel BatteryLevelStatus { get; } = new();

		/// <summary>
		/// Both dialogs go through Invoke, so they can be called from any thread and block the
		/// caller until closed; ErrorDialog returns true only for Retry.
		/// </summary>
		public void Error(string message) => Invoke((Action)(() => MessageBox.Show(this, message, Text)));

		public bool ErrorDialog(string message) => (bool)Invoke((Func<bool>)(() => MessageBox.Show(this, message, Text, MessageBoxButtons.RetryCancel) == DialogResult.Retry));
	}
}

namespace Mars.quariVia.Core.UI.InfoBar
{
	public interface IInfoBarControls
	{
		ToolStripStatusLabel BatteryLevelStatus { get; }
	}
}

namespace Mars.quariVia.Core.Services
{
	public interface IMessagingService
	{
		void Error(string message);
		bool ErrorDialog(string message);
	}
}
