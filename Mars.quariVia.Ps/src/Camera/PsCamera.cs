/*
 * Drives a camera over PTP. The constructor opens a session and reads the properties from 0xD000
 * to 0xD012 into ParametersData and the version strings. If no error was recorded, it starts a
 * background loop that fetches viewfinder frames while not frozen and drains the camera's event
 * queue. Apart from opening the session, device calls run inside Try, which records the first
 * failure as CameraError; a recorded error ends the loop and makes Send throw.
 */
using System.Text;
using Mars.Common.Exeptions;
using Mars.quariVia.Ps.Camera.Sys;
using Mars.quariVia.Ps.Camera.Sys.LibUsbPtp;

namespace Mars.quariVia.Ps.Camera;

public class PsCamera : AbstractCamera
{
	private const ushort ViewFinderFrame = 0x9001, CheckEvent = 0x9002, AeAf = 0x9003, ObjectAdded = 0x4002, DevicePropChanged = 0x4006, ShootButton = 0xC001;
	/// <summary>
	/// Codes 0xD000–0xD00D are parameters and 0xD00E–0xD010 the three version strings, followed by
	/// battery and maximum zoom; Refresh depends on this layout.
	/// </summary>
	private const int PropertyBase = 0xD000, Model = 0xD00E, Battery = 0xD011, MaxZoom = 0xD012;
	private readonly CameraInfo info;
	private readonly PtpSession ptp;
	private readonly string[] versions = new string[3];
	private volatile bool frozen;
	private int disposed;

	public PsCamera(CameraInfo info)
	{
		this.info = info;
		ptp = new PtpSession(new LibUsbPtpTransport(info.usbDevice));
		ptp.Transaction(PtpSession.OpenSession, PtpActionType.NODATA, null, 1);
		ParametersData = new ParametersData();
		Try(() =>
		{
			for (var code = PropertyBase; code <= MaxZoom; code++)
				Refresh(code);
			// Manual exposure is supported when any space-separated word of the model string
			// starts with SX and names a CameraType member.
			ParametersData.IsManualExpositionSupported = versions[0].Split(' ').Any(w => w.StartsWith("SX") && Enum.IsDefined(typeof(CameraType), w));
			// The third version string is compared as a Version: 1.1 gives OldPSModule and 1.2
			// passes. A string that is not a version throws, and Try records FatalError.
			if (new Version(versions[2]) < new Version(1, 2))
				CameraError = CameraError.OldPSModule;
			if (CameraError == CameraError.None)
				ptp.Transaction(ViewFinderFrame, PtpActionType.GETDATA);
		});
		if (CameraError == CameraError.None)
			new Thread(Run) { IsBackground = true }.Start();
	}

	public override string DisplayName => info.DisplayName;

	public override string InternalName => info.InternalName;

	public override void Capture() => Send(PtpSession.InitiateCapture);

	public override void UpdateAeAf() => Send(AeAf);

	public override void SetParam(ParametersData.ParametersId id, object value)
	{
		if (CameraError != CameraError.None || ParametersData.Values.ContainsKey(id))
		{
			// The property code is the base plus the id, so Av_id (10) becomes 0xD00A; the value
			// is sent as ASCII bytes.
			Send(PtpSession.SetDevicePropValue, Encoding.ASCII.GetBytes(value.ToString()), (uint)(PropertyBase + id));
			ParametersData.Values[id] = value.ToString();
			if (cameraChangeNotificationEnabled)
				ParametersData.OnPropertyChangedByCamera();
		}
	}

	public override void FreezePreview(bool freeze) => frozen = freeze;

	public override void EnableCameraChangeNotification(bool enable) => cameraChangeNotificationEnabled = enable;

	public override void GetCameraInfo(out string camModel, out string firmwareVer, out string chdkVer)
	{
		camModel = versions[0];
		firmwareVer = versions[1];
		chdkVer = versions[2];
	}

	public override void Dispose()
	{
		// Only the first caller gets 0 back and goes on; later calls, including the one at the end
		// of Run, return at once.
		if (Interlocked.Exchange(ref disposed, 1) == 1)
			return;
		Try(() => ptp.Transaction(PtpSession.CloseSession, PtpActionType.NODATA));
		OnDisposed();
	}

	private void Send(ushort operation, byte[] data = null, params uint[] parameters)
	{
		if (CameraError != CameraError.None)
			throw new MarsException(CameraError.ToString());
		Try(() => ptp.Transaction(operation, data == null ? PtpActionType.NODATA : PtpActionType.SENDDATA, data, parameters));
	}

	private void Run()
	{
		Try(() =>
		{
			while (disposed == 0 && CameraError == CameraError.None)
			{
				if (!frozen)
					using (var image = Image.FromStream(new MemoryStream(ptp.Transaction(ViewFinderFrame, PtpActionType.GETDATA))))
					using (var frame = new Bitmap(image))
						CallNewFrame(this, frame, new ImageInfo());
				// Each event is read as a 2-byte code followed by a 4-byte parameter, and polling
				// repeats until the camera returns an empty reply.
				for (byte[] e; (e = ptp.Transaction(CheckEvent, PtpActionType.GETDATA)).Length > 0;)
					HandleEvent(BitConverter.ToUInt16(e, 0), BitConverter.ToUInt32(e, 2));
				Thread.Sleep(frozen ? 200 : 40);
			}
		});
		// Reached when the loop ends through dispose or an error, so an error also closes the
		// session.
		Dispose();
	}

	private void HandleEvent(ushort code, uint parameter)
	{
		if (code == DevicePropChanged)
		{
			Refresh((int)parameter);
			if (CameraError == CameraError.None && cameraChangeNotificationEnabled)
				ParametersData.OnPropertyChangedByCamera();
		}
		else if (code == ObjectAdded)
		{
			var fileName = Path.GetTempFileName();
			// The event parameter is the new object's handle; its data is saved to a fresh
			// temporary file, and that path is passed on.
			File.WriteAllBytes(fileName, ptp.Transaction(PtpSession.GetObject, PtpActionType.GETDATA, null, parameter));
			OnCaptureCompleted(fileName, null);
		}
		else if (code == ShootButton)
			OnShootButtonPressed();
	}

	private void Refresh(int code)
	{
		string value;
		try
		{
			// A DevicePropNotSupported reply leaves the property out of Values; any other failure
			// propagates to the caller's Try.
			value = ptp.GetProperty(code);
		}
		catch (PtpException e) when (e.Code == PtpSession.DevicePropNotSupported)
		{
			return;
		}
		// Example routing: 0xD003 stores FlashComp_id, 0xD00F stores versions[1], and 0xD011
		// parses a BatteryLevel name and sets LowBatteryLevel when it is Empty.
		if (code == MaxZoom)
			ParametersData.MaxZoom = int.Parse(value);
		else if (code < Model)
			ParametersData.Values[(ParametersData.ParametersId)(code - PropertyBase)] = value;
		else if (code < Battery)
			versions[code - Model] = value;
		else if (code == Battery && (ParametersData.BatteryLevel_Gui = (ParametersData.BatteryLevel)Enum.Parse(typeof(ParametersData.BatteryLevel), value)) == 0)
			CameraError = CameraError.LowBatteryLevel;
	}

	private void Try(Action action)
	{
		try
		{
			action();
		}
		catch (Exception e)
		{
			var code = (e as PtpException)?.Code;
			// Only the first error is kept; later failures do not overwrite it.
			if (CameraError == CameraError.None)
				CameraError = code == PtpSession.DeviceBusy ? CameraError.IncorrectMode : code == PtpSession.StoreFull ? CameraError.NotEnoughDiskSpace : CameraError.FatalError;
		}
	}
}
