/*
 * Byte-level transport that writes whole buffers and reads a requested number of bytes.
 */
namespace Mars.quariVia.Ps.Camera.Sys.LibUsbPtp
{
    interface IPTPTransport
    {
        void Write(byte[] buffer);
        byte[] Read(uint length);
    }
}
