/*
 * Extends the base main-form presenter with camera-specific behaviour. It docks a zoom control at
 * the bottom of the main panel and refreshes the battery text whenever a camera property changes
 * while connected. It reopens camera settings on connect when the setting asks for it, and it
 * clears the battery text whenever no camera is connected. ZoomControlFactory and
 * BatteryLevelInfoUpdater must be set before the base class calls these overrides.
 */
namespace Gui.Ps {
    using System;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using Mars.quariVia.Core;
    using Mars.quariVia.Core.Properties;
    using Mars.quariVia.Core.Shell.PS;
    using Mars.quariVia.Core.UI;
    using Mars.quariVia.Core.UI.InfoBar;
    using Mars.quariVia.Ps;
    using Mars.quariVia.Ps.Camera;
    using System.Windows.Forms;

    internal class MainFormPresenter : MainFormPresenterBase {

        private ZoomControl zoomControl;

        public Func<ZoomControl> ZoomControlFactory { get; set; }
        public BatteryLevelInfoUpdater BatteryLevelInfoUpdater { get; set; }

        protected override void CustomizeUI(IMainForm mainForm) {
            // UpdateInterfaceInternal dereferences zoomControl once a camera is connected, so it
            // must already exist by then.
            this.zoomControl = ZoomControlFactory();
            this.zoomControl.Dock = DockStyle.Bottom;
            mainForm.MainPanel.Controls.Add(this.zoomControl);
        }

        protected override void Shown() {
            var appController = (ApplicationController)this.ApplicationController;
            // ObserveOn moves updates onto the UI scheduler, since Update writes control text.
            // Where drops changes that arrive after the camera disconnects.
            appController.CameraPropertyChanged.ObserveOn(this.UIScheduler).Where(_ => appController.IsCameraConnected).Subscribe(_ => this.BatteryLevelInfoUpdater.Update());
        }

        protected override void CameraConnected(bool connected) {
            base.CameraConnected(connected);
            // The base connection handling runs first, and then the saved visibility decides
            // whether the settings form is shown.
            if (Settings.Default.CameraSettingsVisible) {
                this.CameraSettingsUI.Show();
            }
        }

        protected override void UpdateInterfaceInternal(bool enable, bool allowCameraOperations) {
            if (this.IsCameraConnected) {
                // While connected, only the zoom control's enabled state follows
                // allowCameraOperations.
                this.zoomControl.Enabled = allowCameraOperations;
            }
            else {
                this.BatteryLevelInfoUpdater.SetText(String.Empty);
            }
        }
    }
}
