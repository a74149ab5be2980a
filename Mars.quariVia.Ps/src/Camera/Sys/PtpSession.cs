/*
 * Runs PTP transactions over a transport. Each call sends a command container, plus a data
 * container when sending data, then reads the reply and throws PtpException unless the response
 * code is 0x2001, PTP's OK.
 */
using System.Text;
using Mars.Common.Exeptions;
using Mars.quariVia.Ps.Camera.Sys.LibUsbPtp;

namespace Mars.quariVia.Ps.Camera.Sys;

internal class PtpException : MarsException
{
	public PtpException(ushort code) : base(code.ToString("X4")) => Code = code;

	public ushort Code { get; }
}

internal class PtpSession
{
	public const ushort OpenSession = 0x1002, CloseSession = 0x1003, GetObject = 0x1009, InitiateCapture = 0x100E, SetDevicePropValue = 0x1016;
	public const ushort DevicePropNotSupported = 0x200A, StoreFull = 0x200C, DeviceBusy = 0x2019;
	private readonly IPTPTransport transport;
	private uint transactionId;

	public PtpSession(IPTPTransport transport) => this.transport = transport;

	public string GetProperty(int code) => Encoding.ASCII.GetString(Transaction(0x1015, PtpActionType.GETDATA, null, (uint)code));

	public byte[] Transaction(ushort operation, PtpActionType action, byte[] data = null, params uint[] parameters)
	{
		// The lock keeps transactions from the background loop and from other callers from
		// interleaving on the wire, and keeps the transaction id in step.
		lock (this)
		{
			transactionId++;
			transport.Write(Container(1, operation, parameters.SelectMany(BitConverter.GetBytes).ToArray())
				.Concat(action == PtpActionType.SENDDATA ? Container(2, operation, data) : new byte[0]).ToArray());
			// Reads up to 1 << 18 bytes. For GETDATA with a data phase, this first container is
			// data (type 2 at byte 4) and a second read fetches the response; otherwise the result
			// is the response's parameter bytes.
			var container = transport.Read(1 << 18);
			var result = container.Skip(12).ToArray();
			if (action == PtpActionType.GETDATA && container[4] == 2)
				container = transport.Read(1 << 18);
			var code = BitConverter.ToUInt16(container, 6);
			if (code != 0x2001)
				throw new PtpException(code);
			return result;
		}
	}

	/// <summary>
	/// The header is 12 bytes: 4-byte total length, 2-byte type, 2-byte operation code and 4-byte
	/// transaction id. A command with one parameter is therefore 16 bytes.
	/// </summary>
	private byte[] Container(ushort type, ushort code, byte[] payload) => BitConverter.GetBytes(12 + payload.Length)
		.Concat(BitConverter.GetBytes(type)).Concat(BitConverter.GetBytes(code)).Concat(BitConverter.GetBytes(transactionId)).Concat(payload).ToArray();
}
