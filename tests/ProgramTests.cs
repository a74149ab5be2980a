/*
 * End-to-end tests run the application against the folder-backed USB stub: the constructor points
 * PS_USB_BUS at a fresh temp folder with one camera folder, whose camera.txt the stub reads at
 * each command. Tests change the camera by appending to that file and unplug it by moving the
 * folder. Until pumps Windows messages while polling. Start must run before C or Preview is used.
 */
using System.Reflection;
using Gui.Ps;
using Mars.quariVia.Core;
using Mars.quariVia.Core.Processing;
using Mars.quariVia.Core.Services;
using Mars.quariVia.Ps;
using Mars.quariVia.Ps.Camera;
using Xunit;
using CoreSettings = Mars.quariVia.Core.Properties.Settings;

public class ProgramTests : IMessagingService, IDisposable {
	readonly string root = Path.Combine(Path.GetTempPath(), "ps-tests", Guid.NewGuid().ToString()), dir;
	string message;
	MainFormPresenter p;
	ApplicationController C => (ApplicationController)p.ApplicationController;
	Bitmap Preview => (Bitmap)p.MainForm.Preview.Image;

	public ProgramTests() {
		Environment.SetEnvironmentVariable("PS_USB_BUS", root);
		Environment.SetEnvironmentVariable("PS_TWAIN_DIR", root + "-twain");
		Directory.CreateDirectory(dir = root + "/cam");
	}

	void IMessagingService.Error(string text) => message = text;
	/// <summary>
	/// Both keep the last error text so it can be compared with resource strings; ErrorDialog
	/// answers true for any non-null text.
	/// </summary>
	bool IMessagingService.ErrorDialog(string text) => (message = text) != null;
	public void Dispose() => p?.MainForm.Close();

	/// <summary>
	/// The stub merges its defaults with every line, and the last value for a key wins, so an
	/// appended line overrides. The stub reads the file only at the app's next command.
	/// </summary>
	void Set(string key, string value) => File.AppendAllText(dir + "/camera.txt", key + "=" + value + "\n");
	string Get(string key) => File.ReadAllLines(dir + "/camera.txt").Last(l => l.StartsWith(key + "=")).Split('=')[1];
	/// <summary>
	/// After the move the stub's Directory.Exists checks fail, so reads report IoFailure and the
	/// camera drops off the list.
	/// </summary>
	void Unplug() => Directory.Move(dir, root + "-unplugged");

	/// <summary>
	/// Polls up to 200 times at 50 ms, about 10 seconds, with DoEvents between tries; the final
	/// assertion fails the test on timeout.
	/// </summary>
	static void Until(Func<bool> condition) {
		for (var i = 0; i < 200 && !condition(); i++) {
			Application.DoEvents();
			Thread.Sleep(50);
		}
		Assert.True(condition());
	}

	/// <summary>
	/// Sends a WM_KEYDOWN through PreProcessMessage, so the form's shortcut handling runs without
	/// real keyboard input.
	/// </summary>
	static void Key(Control control, Keys key) {
		var message = Message.Create(control.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
		control.PreProcessMessage(ref message);
	}

	static void Raise(Control control, string method, EventArgs args) =>
		control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });

	void Start() {
		p = Program.Create();
		C.CameraErrorHandler = new CameraErrorHanlder(this);
		p.AskFileName = () => root + "-saved.jpg";
		p.Start();
		Until(() => Preview != null);
	}

	/// <summary>
	/// Each call builds a new worker and controller, then processes a blank 320x240 JPEG as a file
	/// capture.
	/// </summary>
	Bitmap Capture(out ApplicationController controller) {
		var worker = new Worker<CameraInfo, ImageInfo>();
		(controller = new ApplicationController(worker)).ConfigureWorker();
		new Bitmap(320, 240).Save(root + "-blank.jpg");
		return worker.ProcessCaptured(root + "-blank.jpg", ApplicationMode.File);
	}

	[Fact]
	public void CameraListFollowsPlugAndUnplug() {
		var list = new CameraList();
		Directory.CreateDirectory(root + "/cam2");
		Until(() => list.Get().Count == 2);
		Unplug();
		Until(() => list.Get().Count == 1);
	}

	[Fact]
	public void ConnectRestoresSavedParametersAndShowsLiveView() {
		Settings.Default.CPISOSpeed = "400";
		Start();
		var frame = Preview;
		Until(() => Preview != frame && Get("ISOSpeed") == "400");
	}

	[Fact]
	public void CaptureToFileByKeyAndShootButton() {
		Start();
		Key(p.MainForm, Keys.F5);
		Until(() => File.Exists(root + "-saved.jpg"));
		// At its next event poll the stub queues an event for this file and deletes it; F5 already
		// made IMG_0001, so the capture this triggers becomes IMG_0002.
		File.WriteAllText(dir + "/shoot", "");
		Until(() => File.Exists(dir + "/IMG_0002.JPG"));
	}

	[Fact]
	public void CaptureToTwainHandsTheImageToTheHost() {
		Start();
		Key(p.MainForm, Keys.F4);
		Until(() => Directory.Exists(root + "-twain"));
	}

	[Fact]
	public void RotationTurnsCapturesAndIsKept() {
		Capture(out var controller);
		controller.RotationReset();
		controller.RotateRight();
		// Rotating right turns the 320x240 capture to 240 wide even in a fresh controller; turning
		// left again restores 320.
		Assert.Equal(240, Capture(out _).Width);
		controller.RotateLeft();
		Assert.Equal(320, Capture(out _).Width);
	}

	[Fact]
	public void SettingsWindowChangesTheCameraAndLocksInCapture() {
		CoreSettings.Default.CameraSettingsVisible = false;
		Start();
		Key(p.MainForm, Keys.F3);
		var iso = p.MainForm.OwnedForms.Single().Controls.Find("ISOSpeed", true).Single();
		var rows = iso.Parent;
		iso.Text = "800";
		Raise(iso, "OnKeyDown", new KeyEventArgs(Keys.Enter));
		Assert.Equal("800", Get("ISOSpeed"));
		Key(rows.FindForm(), Keys.F5);
		Assert.False(rows.Enabled);
		Until(() => rows.Enabled && iso.IsDisposed);
	}

	[Fact]
	public void CameraChangeIsSaved() {
		Start();
		Set("ISOSpeed", "1600");
		Until(() => Settings.Default.CPISOSpeed == "1600");
	}

	[Fact]
	public void ProfileSwitchSendsThatProfilesParameters() {
		Start();
		// Profile a keeps 100 and profile b takes 200, so switching back to a must send 100 to the
		// camera.
		Settings.Default.CPISOSpeed = "100";
		PSModuleAppSettings.Profile = "a";
		PSModuleAppSettings.Profile = "b";
		Settings.Default.CPISOSpeed = "200";
		PSModuleAppSettings.Profile = "a";
		Assert.Equal("100", Get("ISOSpeed"));
	}

	[Fact]
	public void ZoomSliderFollowsAndMovesTheCamera() {
		Start();
		var bar = p.MainForm.MainPanel.Controls.OfType<ZoomControl>().Single().Controls.OfType<TrackBar>().Single();
		Set("Zoom", "3");
		Until(() => bar.Maximum == 12 && bar.Value == 3);
		bar.Value = 7;
		Raise(bar, "OnScroll", EventArgs.Empty);
		Assert.Equal("7", Get("Zoom"));
	}

	[Fact]
	public void BatteryShowsAndClearsOnUnplug() {
		Start();
		Set("BatteryLevel", "Low");
		Until(() => p.MainForm.BatteryLevelStatus.Text == "B: Low");
		Unplug();
		Until(() => p.MainForm.BatteryLevelStatus.Text == "" && message == Gui.Ps.Properties.Resources.Camera_FatalError);
	}

	[Theory]
	[InlineData("Module", "1.0", "Camera_ErrorOldPSModule", false)]
	[InlineData("Mode", "Play", "Camera_IncorrectCameraModeExt", true)]
	[InlineData("FreeShots", "0", "NoFreeDiskSpace", true)]
	public void CameraErrorEndsInItsMessage(string key, string value, string text, bool reconnect) {
		Set(key, value);
		Capture(out var controller);
		controller.CameraErrorHandler = new CameraErrorHanlder(this);
		Tuple<bool, string> disconnected = null;
		controller.CameraDisconnected.Subscribe(d => disconnected = d);
		controller.ConnectCamera(new CameraList().Get().Single());
		controller.CaptureImage(ApplicationMode.File);
		Until(() => disconnected?.Item1 == reconnect && message == Gui.Ps.Properties.Resources.ResourceManager.GetString(text));
	}

	[Fact]
	public void PauseFreezesThePreviewAndExitStops() {
		Start();
		C.Pause();
		Bitmap frame = null;
		// The left frame is read before the assignment, so this holds once two reads in a row give
		// the same bitmap.
		Until(() => frame == (frame = Preview));
		Thread.Sleep(500);
		Application.DoEvents();
		Assert.Same(frame, Preview);
		C.Resume();
		Until(() => Preview != frame);
		p.MainForm.Close();
		Assert.Null(C.Camera);
	}

	[Fact]
	public void FaceTrackingCropsThePreviewAroundTheFace() {
		Start();
		foreach (var on in new[] { true, false }) {
			CoreSettings.Default.EnableFaceTracking = on;
			C.SetDetectorOptions();
			// The < binds tighter than ==, so the preview must be narrower than 320 exactly when
			// tracking is on.
			Until(() => Preview.Width < 320 == on);
		}
	}

	[Fact]
	public void ExposureControlMarksHighlights() {
		Start();
		foreach (var on in new[] { true, false }) {
			C.EnableExposureControl(on);
			// Pixel (300, 10) lies in the white rectangle the stub camera draws at its top right.
			Until(() => Preview.GetPixel(300, 10).G < 50 == on);
		}
	}

	[Fact]
	public void AeAfReachesTheCamera() {
		Start();
		C.UpdateAeAf();
		Assert.Equal("1", Get("AeAf"));
	}

	[Fact]
	public void DemoTextIsOnCapturedImages() {
		var image = Capture(out _);
		// The blank capture is black, so the test looks in row 130 for a pixel with red above 200
		// and blue below 100, which only the processing can add.
		Assert.Contains(Enumerable.Range(0, 320), x => image.GetPixel(x, 130).R > 200 && image.GetPixel(x, 130).B < 100);
	}
}
