// Stand-in for LibUsbDotNet (not served) and the USB bus: each PS_USB_BUS folder is a PowerShot answering PTP from its camera.txt.
using System.Drawing.Imaging;
using System.Text;
using LibUsbDotNet.Main;

namespace LibUsbDotNet {
	public class UsbDevice {
		private const string Defaults = "ISOSpeed=Auto\nFocusingZone=Center\nExpComp=0\nFlashComp=0\nZoom=0\nMeteringType=Evaluative\nResolution=L\nImageQuality=Fine\nWhiteBalance=Auto\nFlashMode=Off\nAv=F3.4\nTv=1/60\nRedEyeComp=Off\nRedEyeLamp=Off\nModel=Canon PowerShot SX130 IS\nFirmware=1.0.1\nModule=1.2\nBatteryLevel=Full\nMaxZoom=12\nMode=Record\nFreeShots=100\nAeAf=0";
		private static readonly string[] Properties = Defaults.Split('\n').Take(19).Select(l => l.Split('=')[0]).ToArray();
		private readonly string folder, file;
		private readonly Queue<byte[]> output = new();
		private readonly Queue<byte[]> events = new();
		private Dictionary<string, string> state;
		private string text;

		internal UsbDevice(UsbRegistry registry) {
			this.UsbRegistryInfo = registry;
			this.file = Path.Combine(this.folder = registry.Folder, "camera.txt");
			this.Load();
		}

		public static event EventHandler<UsbError> UsbErrorEvent;

		public static List<UsbRegistry> AllDevices => Directory.CreateDirectory(UsbRegistry.Bus).GetDirectories().Select(d => new UsbRegistry(d.FullName)).ToList();

		public UsbRegistry UsbRegistryInfo { get; }

		/// <summary>
		/// Close has an empty body in this stub, whereas LibUsbDotNet releases the opened device.
		/// </summary>
		public void Close() { }

		/// <summary>
		/// Both endpoint openers ignore the endpoint ID and return the device itself, whereas
		/// LibUsbDotNet returns separate reader and writer objects.
		/// </summary>
		public UsbDevice OpenEndpointWriter(WriteEndpointID id) => this;

		public UsbDevice OpenEndpointReader(ReadEndpointID id) => this;

		/// <summary>
		/// The timeout is ignored, and an empty reply queue makes Dequeue throw, whereas
		/// LibUsbDotNet waits up to timeout milliseconds for data.
		/// </summary>
		public ErrorCode Read(byte[] buffer, int timeout, out int length) {
			lock (this.output) {
				var container = this.output.Dequeue();
				container.CopyTo(buffer, 0);
				length = container.Length;
			}
			return Directory.Exists(this.folder) ? ErrorCode.None : ErrorCode.IoFailure;
		}

		public ErrorCode Write(byte[] data, int timeout, out int length) {
			var code = BitConverter.ToUInt16(data, 6);
			var size = BitConverter.ToInt32(data, 0);
			length = data.Length;
			lock (this.output) try {
				byte[] result = null;
				var response = this.Execute(code, size > 12 ? BitConverter.ToUInt32(data, 12) : 0, data.Skip(size + 12).ToArray(), ref result);
				if (result != null) this.Put(2, code, data, result);
				this.Put(3, response, data, new byte[0]);
			} catch (IOException) {
				return ErrorCode.IoFailure;
			}
			return ErrorCode.None;
		}

		private void Put(ushort type, ushort code, byte[] cmd, byte[] payload) =>
			this.output.Enqueue(BitConverter.GetBytes(12 + payload.Length).Concat(BitConverter.GetBytes(type)).Concat(BitConverter.GetBytes(code)).Concat(cmd.Skip(8).Take(4)).Concat(payload).ToArray());

		private ushort Execute(ushort code, uint p, byte[] data, ref byte[] result) {
			this.Load();
			var busy = this.state["Mode"] == "Play";
			var key = p - 0xD000 < Properties.Length ? Properties[p - 0xD000] : "";
			var shoot = Path.Combine(this.folder, "shoot");
			if (code == 0x1015 || code == 0x1016) {
				if (key == "") return 0x200A;
				if (code == 0x1015) result = Encoding.ASCII.GetBytes(this.state[key]);
				else if (busy) return 0x2019;
				else this.state[key] = Encoding.ASCII.GetString(data);
			} else if (code == 0x1009) {
				result = File.ReadAllBytes(this.Image(p));
			} else if (code == 0x9001 || code == 0x100E) {
				if (busy) return 0x2019;
				if (code == 0x9001) {
					var stream = new MemoryStream();
					this.Draw(320, 240).Save(stream, ImageFormat.Jpeg);
					result = stream.ToArray();
				} else if (this.state["FreeShots"] == "0") return 0x200C;
				else {
					var n = Directory.GetFiles(this.folder, "IMG_*.JPG").Length + 1;
					this.Draw(640, 480).Save(this.Image(n), ImageFormat.Jpeg);
					this.events.Enqueue(Event(0x4002, n));
				}
			} else if (code == 0x9002) {
				if (File.Exists(shoot)) this.events.Enqueue(Event(0xC001, 0));
				File.Delete(shoot);
				result = this.events.Count > 0 ? this.events.Dequeue() : new byte[0];
			} else if (code == 0x9003) {
				this.state["AeAf"] = (int.Parse(this.state["AeAf"]) + 1).ToString();
			}
			if (code == 0x1016 || code == 0x9003) this.Save();
			return 0x2001;
		}

		private string Image(long number) => Path.Combine(this.folder, $"IMG_{number:D4}.JPG");

		private static byte[] Event(ushort code, long parameter) => BitConverter.GetBytes(code).Concat(BitConverter.GetBytes((uint)parameter)).ToArray();

		private void Load() {
			var current = File.Exists(this.file) ? File.ReadAllText(this.file) : "";
			if (current == this.text) return;
			var next = (Defaults + "\n" + current).Split('\n').Select(l => l.Trim().Split(new[] { '=' }, 2)).Where(l => l.Length == 2)
				.GroupBy(l => l[0]).ToDictionary(g => g.Key, g => g.Last()[1]);
			for (var i = 0; this.state != null && i < Properties.Length; i++)
				if (this.state[Properties[i]] != next[Properties[i]]) this.events.Enqueue(Event(0x4006, 0xD000 + i));
			this.state = next;
			this.Save();
		}

		private void Save() => File.WriteAllText(this.file, this.text = string.Concat(this.state.Select(s => s.Key + "=" + s.Value + "\n")));

		private Bitmap Draw(int width, int height) {
		var bitmap = new Bitmap(width, height);
		using (var g = Graphics.FromImage(bitmap)) {
			g.ScaleTransform(width / 320f, height / 240f);
			g.Clear(Color.SteelBlue);
			g.FillRectangle(Brushes.White, 240, 0, 80, 60);
			var size = 60 + 120f * int.Parse(this.state["Zoom"]) / int.Parse(this.state["MaxZoom"]);
			var t = Environment.TickCount / 2000.0;
			g.FillEllipse(new SolidBrush(Color.FromArgb(225, 172, 140)), 160 + 64 * (float)Math.Sin(t) - size / 2, 80 + 24 * (float)Math.Cos(t) - size / 2, size, size * 1.2f);
		}
		return bitmap;
	}
	}
}

namespace LibUsbDotNet.Main {
	public enum ErrorCode { None, IoFailure }

	public enum WriteEndpointID { Ep02 = 0x02 }

	public enum ReadEndpointID { Ep01 = 0x81 }

	public class UsbError : EventArgs {
		public string Description;
		public ErrorCode ErrorCode;
		public int Win32ErrorNumber;
	}

	public class UsbRegistry {
		internal static string Bus => Environment.GetEnvironmentVariable("PS_USB_BUS") ?? Path.Combine(Path.GetTempPath(), "ps-usb");

		internal UsbRegistry(string folder) => this.Folder = folder;

		internal string Folder { get; }
		/// <summary>
		/// Vendor and product IDs are fixed here, whereas LibUsbDotNet reads them from each
		/// attached device.
		/// </summary>
		public readonly int Vid = 0x04A9, Pid = 0x3041;
		public Dictionary<string, object> DeviceProperties => new Dictionary<string, object> { { "SymbolicName", this.Folder } };
		public string FullName => "Canon PowerShot (" + Path.GetFileName(this.Folder) + ")";
		public bool IsAlive => Directory.Exists(this.Folder);

		public bool Open(out UsbDevice device) {
			device = this.IsAlive ? new UsbDevice(this) : null;
			return device != null;
		}
	}
}

namespace LibUsbDotNet.DeviceNotify {
	public interface IDeviceNotifier {
		event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
	}

	public class DeviceNotifyEventArgs : EventArgs { }

	/// <summary>
	/// Arrival and removal are folder creations and deletions under the bus path, seen by a
	/// FileSystemWatcher rather than the operating system's USB notifications. The event args carry
	/// no device details.
	/// </summary>
	public class DeviceNotifier : FileSystemWatcher, IDeviceNotifier {
		private DeviceNotifier() : base(Directory.CreateDirectory(UsbRegistry.Bus).FullName) {
			this.Created += (s, e) => this.OnDeviceNotify?.Invoke(this, new DeviceNotifyEventArgs());
			this.Deleted += (s, e) => this.OnDeviceNotify?.Invoke(this, new DeviceNotifyEventArgs());
			this.EnableRaisingEvents = true;
		}

		public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

		public static IDeviceNotifier OpenDeviceNotifier() => new DeviceNotifier();
	}
}
