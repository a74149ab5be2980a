/*
 * Shows the application controller's battery level in the info bar's battery status control,
 * formatted as "B: " plus the level. Update reads the current level, while SetText writes any
 * string, so callers can also clear the field.
 */
namespace Gui.Ps {
    using Mars.quariVia.Core;
    using Mars.quariVia.Core.UI.InfoBar;
    using Mars.quariVia.Ps;

    [ServiceMeta(RegisterSelf = true)]
    internal class BatteryLevelInfoUpdater : IService {
        private readonly ApplicationController applicationController;
        private readonly IInfoBarControls controls;

        public BatteryLevelInfoUpdater(IInfoBarControls controls, ApplicationController applicationController) {
            this.controls = controls;
            this.applicationController = applicationController;
        }

        public void Update() {
            SetText($"B: {this.applicationController.BatteryLevel}");
        }

        public void SetText(string text) {
            this.controls.BatteryLevelStatus.Text = text;
        }
    }
}
