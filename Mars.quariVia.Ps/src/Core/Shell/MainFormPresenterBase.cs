/*
 * Drives the main window from the controller's streams. Start uses the properties set beforehand
 * to build the menus and subscribe on the UI scheduler to connect, disconnect, preview,
 * capture-request and capture-complete events. It also hooks the form's show, resize and close
 * events. The capturing flag and IsCameraConnected decide through UpdateInterface which commands
 * are enabled. An accepted capture keeps the UI locked until CaptureCompleted sends the image to
 * TWAIN or a chosen file.
 */
using System.Drawing.Imaging;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Mars.quariVia.Core.Properties;
using Mars.quariVia.Core.UI;

namespace Mars.quariVia.Core.Shell.PS;

public abstract class MainFormPresenterBase : IQuariViaCommandsHandler
{
	private ToolStripItem[] commands;
	private ApplicationMode captureMode;
	private bool capturing;

	public ApplicationControllerBase ApplicationController { get; set; }
	public CameraListBase CameraList { get; set; }
	public ICameraSettingsUI CameraSettingsUI { get; set; }
	public Action<Bitmap> TwainDelivery { get; set; }
	public MainForm MainForm { get; set; }
	public IScheduler UIScheduler { get; private set; }
	public bool IsCameraConnected { get; private set; }

	public Func<string> AskFileName { get; set; } = () =>
	{
		using (var dialog = new SaveFileDialog { Filter = "JPEG|*.jpg" })
			return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
	};

	public void Start()
	{
		var form = MainForm;
		var controller = ApplicationController;
		UIScheduler = new ControlScheduler(form);
		// A shortcut of 0 means no key. The AE/AF item also appears in the Camera menu, and all
		// three items are enabled only through UpdateInterface.
		commands = new[] { Item("AE/&AF", 0, controller.UpdateAeAf), Item("To &file", Keys.F5, CaptureToFile), Item("To &TWAIN", Keys.F4, CaptureToTwain) };
		var exposure = new ToolStripMenuItem("&Exposure control") { CheckOnClick = true };
		var face = new ToolStripMenuItem("&Face tracking") { CheckOnClick = true, Checked = Settings.Default.EnableFaceTracking };
		exposure.Click += (s, e) => controller.EnableExposureControl(exposure.Checked);
		face.Click += (s, e) =>
		{
			Settings.Default.EnableFaceTracking = face.Checked;
			controller.SetDetectorOptions();
		};
		var cameraItems = new[] { new ToolStripSeparator(), Item("&Settings", Keys.F3, ToggleCameraSettings), commands[0], exposure, face };
		var camera = new ToolStripMenuItem("&Camera", null, cameraItems);
		// The Camera menu is rebuilt each time it opens: one item per detected camera, followed by
		// the fixed items added back.
		camera.DropDownOpening += (s, e) =>
		{
			camera.DropDownItems.Clear();
			foreach (var info in CameraList.Get())
				camera.DropDownItems.Add(info.DisplayName, null, (o, a) => controller.ConnectCamera(info));
			camera.DropDownItems.AddRange(cameraItems);
		};
		form.MainMenuStrip.Items.AddRange(new ToolStripItem[] { camera, new ToolStripMenuItem("C&apture", null, commands[1], commands[2]),
			new ToolStripMenuItem("&Rotate", null, Item("&Left", 0, controller.RotateLeft), Item("&Right", 0, controller.RotateRight), Item("R&eset", 0, controller.RotationReset)) });
		form.Status.Text = Resources.Status_NoCamera;
		CustomizeUI(form);
		controller.ConfigureWorker();
		controller.CameraConnected.ObserveOn(UIScheduler).Subscribe(name =>
		{
			IsCameraConnected = true;
			form.Status.Text = name;
			// Resizes the window by the gap between frame and preview; a 640x480 frame shown in a
			// 600x450 preview adds 40x30.
			form.ClientSize += controller.PreviewFrameSize - form.Preview.Size;
			CameraConnected(true);
		});
		controller.CameraDisconnected.ObserveOn(UIScheduler).Subscribe(d =>
		{
			IsCameraConnected = capturing = false;
			form.Status.Text = d.Item2;
			form.Preview.Image = null;
			CameraConnected(false);
			// A disconnect that asks for reconnection tries the saved or first camera again right
			// away.
			if (d.Item1)
				Connect();
		});
		controller.NewPreviewFrame.ObserveOn(UIScheduler).Subscribe(frame => form.Preview.Image = frame);
		controller.ImageCaptureRequested.ObserveOn(UIScheduler).Subscribe(_ => CaptureToFile());
		controller.CaptureCompleted.ObserveOn(UIScheduler).Subscribe(image =>
		{
			capturing = false;
			UpdateInterface();
			if (captureMode == ApplicationMode.Twain)
				TwainDelivery(image);
			else if (AskFileName() is string fileName)
				image.Save(fileName, ImageFormat.Jpeg);
		});
		// CameraReady connects only while no camera is connected.
		CameraList.CameraReady.ObserveOn(UIScheduler).Where(_ => !IsCameraConnected).Subscribe(_ => Connect());
		CameraSettingsUI.FormVisible.Subscribe(visible => Settings.Default.CameraSettingsVisible = visible);
		form.Shown += (s, e) =>
		{
			Shown();
			Connect();
		};
		form.Resize += (s, e) =>
		{
			var minimized = form.WindowState == FormWindowState.Minimized;
			if (minimized)
				controller.Pause();
			else
				controller.Resume();
			// Minimizing pauses the controller and hides the settings window; any other resize
			// resumes the controller and shows the window.
			CameraSettingsUI.SetVisible(!minimized);
		};
		form.FormClosed += (s, e) =>
		{
			controller.Stop();
			Settings.Default.Save();
			// Owned forms, such as the settings window Program creates with this form as owner,
			// are disposed here.
			foreach (var owned in form.OwnedForms)
				owned.Dispose();
		};
		UpdateInterface();
		form.Show();
	}

	public void ToggleCameraSettings()
	{
		// ^= true flips the stored flag, and the branch tests the new value.
		if (Settings.Default.CameraSettingsVisible ^= true)
			CameraSettingsUI.Show();
		else
			CameraSettingsUI.Close();
	}

	public void CaptureToTwain() => Capture(ApplicationMode.Twain);

	public void CaptureToFile() => Capture(ApplicationMode.File);

	protected virtual void CustomizeUI(IMainForm mainForm)
	{
	}

	protected virtual void Shown()
	{
	}

	protected virtual void CameraConnected(bool connected) => UpdateInterface();

	protected virtual void UpdateInterfaceInternal(bool enable, bool allowCameraOperations)
	{
	}

	private void UpdateInterface()
	{
		foreach (var item in commands)
			item.Enabled = IsCameraConnected && !capturing;
		CameraSettingsUI.SetLocked(capturing);
		UpdateInterfaceInternal(!capturing, IsCameraConnected && !capturing);
	}

	private void Capture(ApplicationMode mode)
	{
		if (IsCameraConnected && !capturing)
		{
			captureMode = mode;
			capturing = true;
			UpdateInterface();
			// If the controller accepts, capturing stays true until CaptureCompleted clears it; if
			// it refuses, the UI unlocks at once.
			capturing = !ApplicationController.CaptureImage(mode);
			UpdateInterface();
		}
	}

	private void Connect()
	{
		var cameras = CameraList.Get();
		// Prefers the camera whose internal name matches the saved one, then the first found; with
		// no cameras nothing happens.
		var info = cameras.FirstOrDefault(c => c.InternalName == Settings.Default.CameraName) ?? cameras.FirstOrDefault();
		if (info != null)
			ApplicationController.ConnectCamera(info);
	}

	private static ToolStripMenuItem Item(string text, Keys keys, Action action) => new(text, null, (s, e) => action()) { ShortcutKeys = keys };
}
