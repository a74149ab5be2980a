/*
 * Builds a camera settings window as a two-column grid of labels and text boxes: one row for the
 * active profile and one for each parameter the camera reports. SetCamera moves the change
 * subscription to the new camera and rebuilds the grid. Camera changes arrive off the UI thread,
 * so they are passed back with BeginInvoke before the grid is rebuilt. Pressing Enter in a box
 * commits its text, which either switches profile or sends the value to the camera.
 */
namespace Gui.Ps;
using Mars.quariVia.Ps;
using Mars.quariVia.Ps.Camera;

internal interface ICameraSettingsForm {
	Point Location { get; set; }
	bool Visible { get; set; }
	event KeyEventHandler CmdKey;
	void Show();
	void Close();
	void SetLocked(bool locked);
	void SetCamera(AbstractCamera camera);
}

internal class CameraSettingsForm : Form, ICameraSettingsForm {
	private readonly TableLayoutPanel rows = new() { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
	private AbstractCamera camera;

	public CameraSettingsForm() {
		this.Text = "Camera settings";
		this.StartPosition = FormStartPosition.Manual;
		this.Controls.Add(this.rows);
	}

	public event KeyEventHandler CmdKey;

	public void SetLocked(bool locked) => this.rows.Enabled = !locked;

	public void SetCamera(AbstractCamera camera) {
		if (this.camera != null) this.camera.ParametersData.PropertyChangedByCamera -= this.CameraChanged;
		if ((this.camera = camera) != null) camera.ParametersData.PropertyChangedByCamera += this.CameraChanged;
		this.Fill();
	}

	/// <summary>
	/// Raises CmdKey before the normal key handling; a listener that sets Handled keeps the key
	/// from reaching the base form.
	/// </summary>
	protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
		var e = new KeyEventArgs(keyData);
		this.CmdKey?.Invoke(this, e);
		return e.Handled || base.ProcessCmdKey(ref msg, keyData);
	}

	private void CameraChanged(object sender, EventArgs e) {
		if (!this.IsDisposed) this.BeginInvoke((Action)this.Fill);
	}

	private void Fill() {
		while (this.rows.Controls.Count > 0) this.rows.Controls[0].Dispose();
		this.AddRow("Profile", PSModuleAppSettings.Profile, text => {
			PSModuleAppSettings.Profile = text;
			this.Fill();
		});
		foreach (ParametersData.ParametersId id in Enum.GetValues(typeof(ParametersData.ParametersId))) {
			string value = null;
			// Zoom gets no row here. Every other id gets a row only when the camera has a value
			// for it, so with no camera only the Profile row appears. The label drops the suffix,
			// so ISOSpeed_id shows as ISOSpeed.
			if (id != ParametersData.ParametersId.Zoom_id && this.camera?.ParametersData.TryGet(id, out value) == true)
				this.AddRow(id.ToString().Replace("_id", ""), value, text => this.camera.SetParam(id, text));
		}
	}

	private void AddRow(string name, string value, Action<string> commit) {
		var box = new TextBox { Text = value, Name = name, Width = 120 };
		box.KeyDown += (s, e) => {
			if (e.KeyCode == Keys.Enter) commit(box.Text);
		};
		this.rows.Controls.AddRange(new Control[] { new Label { Text = name, AutoSize = true }, box });
	}
}
