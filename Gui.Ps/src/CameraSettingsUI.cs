/*
 * Manages a single camera settings form that is created on the first Show; later calls to Show
 * only point the existing form at the current camera. FormVisible emits true when the form is
 * created and false when the user closes it. When the form is disposed, its location is saved to
 * settings and the reference is cleared, so the next Show builds a new form. Close, SetLocked and
 * SetVisible do nothing while no form exists.
 */
namespace Gui.Ps {
    using System;
    using System.Diagnostics.Contracts;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Windows.Forms;
    using Mars.quariVia.Core;
    using Mars.quariVia.Core.Services;
    using Mars.quariVia.Core.UI;
    using Mars.quariVia.Ps;

    internal class CameraSettingsUI : ICameraSettingsUI, IService {
        private readonly ApplicationController applicationController;
        private readonly Func<ICameraSettingsForm> createForm;
        /// <summary>
        /// The handler is resolved through Value only when a command key is actually handled.
        /// </summary>
        private readonly Lazy<IQuariViaCommandsHandler> commandsHandler;

        private ICameraSettingsForm form;
        private readonly Subject<bool> formVisible = new Subject<bool>();

        public CameraSettingsUI(ApplicationController applicationController, Func<ICameraSettingsForm> createForm, Lazy<IQuariViaCommandsHandler> commandsHandler) {
            this.applicationController = applicationController;
            this.createForm = createForm;
            this.commandsHandler = commandsHandler;
        }

        public IObservable<bool> FormVisible => this.formVisible;

        public void Show() {
            if (this.form == null) {
                CreateForm();
            } else {
                this.form.SetCamera(this.applicationController.Camera);
            }
        }

        public void Close() {
            if (this.form != null)
                this.form.Close();
        }

        public void SetLocked(bool locked) {
            if (this.form != null)
                this.form.SetLocked(locked);
        }

        public void SetVisible(bool visible) {
            if (this.form != null)
                this.form.Visible = visible;
        }

        private void CreateForm() {
            // Requires that no form exists; Show calls this only in that case.
            Contract.Requires<ArgumentNullException>(this.form == null);

            this.form = this.createForm();

            // These subscriptions are attached before Show, so closing, disposal and command keys
            // of this form instance are all observed.
            Observable.FromEventPattern<FormClosedEventArgs>(this.form, "FormClosed")
                .Subscribe(e => FormClosed(e.EventArgs));

            Observable.FromEventPattern(this.form, "Disposed")
                .Subscribe(e => FormDisposed());

            Observable.FromEventPattern<KeyEventHandler, KeyEventArgs>(
                h => this.form.CmdKey += h,
                h => this.form.CmdKey -= h
                ).Subscribe(e => CmdKeyPressed(e.EventArgs));

            // Restores the position that FormDisposed saved last time.
            this.form.Location = Properties.Settings.Default.CameraControlsLocation;

            this.form.SetCamera(this.applicationController.Camera);
            this.form.Show();
            this.formVisible.OnNext(true);
        }

        private void CmdKeyPressed(KeyEventArgs e) {
            // KeyData includes modifiers, so Shift+F3 matches no case; unmatched keys are left
            // unhandled for the form's own processing.
            switch (e.KeyData) {
                case Keys.F3:
                    this.commandsHandler.Value.ToggleCameraSettings();
                    e.Handled = true;
                    break;
                case Keys.F4:
                    this.commandsHandler.Value.CaptureToTwain();
                    e.Handled = true;
                    break;
                case Keys.F5:
                    this.commandsHandler.Value.CaptureToFile();
                    e.Handled = true;
                    break;
            }
        }

        private void FormDisposed() {
            // The location is read before the reference is cleared, because this.form is still
            // needed here.
            Properties.Settings.Default.CameraControlsLocation = this.form.Location;
            Properties.Settings.Default.Save();
            this.form = null;
        }

        private void FormClosed(FormClosedEventArgs e) {
            // Only closes reported as UserClosing push false; other reasons, such as application
            // shutdown, leave FormVisible unchanged.
            if (e.CloseReason == CloseReason.UserClosing) {
                this.formVisible.OnNext(false);
            }
        }
    }
}
