/*
 * Shows camera zoom as a track bar. Dragging it sends the value to the controller while a camera
 * is connected, and camera property changes update the bar on the control's thread.
 */
namespace Gui.Ps;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Mars.quariVia.Ps;

internal class ZoomControl : UserControl {
	private readonly TrackBar trackBar = new() { Dock = DockStyle.Fill, TickStyle = TickStyle.None };

	public ZoomControl(ApplicationController applicationController) {
		this.Height = 45;
		this.Controls.Add(this.trackBar);
		this.trackBar.Scroll += (s, e) => {
			if (applicationController.IsCameraConnected) applicationController.Zoom = this.trackBar.Value;
		};
		applicationController.CameraPropertyChanged.ObserveOn(new ControlScheduler(this)).Subscribe(_ => {
			if (!applicationController.IsCameraConnected) return;
			this.trackBar.Maximum = applicationController.MaxZoom;
			// Maximum is set first and the value is capped to it, because a TrackBar rejects a
			// Value above its Maximum.
			this.trackBar.Value = Math.Min(applicationController.Zoom, this.trackBar.Maximum);
		});
	}
}
