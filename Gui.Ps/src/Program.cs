/*
 * Create builds the main form, a controller around a worker, and the presenter with its parts;
 * Main starts the presenter before running the message loop on the main form.
 */
namespace Gui.Ps;
using Mars.quariVia.Core.Processing;
using Mars.quariVia.Core.UI;
using Mars.quariVia.Ps;
using Mars.quariVia.Ps.Camera;

internal static class Program {
	[STAThread]
	private static void Main() {
		Application.EnableVisualStyles();
		var presenter = Create();
		presenter.Start();
		Application.Run(presenter.MainForm);
	}

	internal static MainFormPresenter Create() {
		var mainForm = new MainForm();
		var applicationController = new ApplicationController(new Worker<CameraInfo, ImageInfo>()) { CameraErrorHandler = new CameraErrorHanlder(mainForm) };
		MainFormPresenter presenter = null;
		// The settings UI reaches the presenter through a Lazy, which reads the local only on
		// first use, after this assignment has completed.
		return presenter = new MainFormPresenter {
			MainForm = mainForm,
			ApplicationController = applicationController,
			CameraList = new CameraList(),
			CameraSettingsUI = new CameraSettingsUI(applicationController, () => new CameraSettingsForm { Owner = mainForm }, new Lazy<IQuariViaCommandsHandler>(() => presenter)),
			ZoomControlFactory = () => new ZoomControl(applicationController),
			BatteryLevelInfoUpdater = new BatteryLevelInfoUpdater(mainForm, applicationController),
			TwainDelivery = TwainHost.Transfer
		};
	}
}
