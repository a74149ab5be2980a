/*
 * An internal enum with three members; SENDDATA is zero and so is the default value.
 */
namespace Mars.quariVia.Ps.Camera.Sys
{
    internal enum PtpActionType
    {
        SENDDATA,
        GETDATA,
        NODATA
    }
}
