/*
 * Eight camera models, numbered zero to seven in the order declared.
 */
namespace Mars.quariVia.Ps.Camera
{
    public enum CameraType
    {
        A495,
        SX130,
        A800,
        SX150,
        A2200,
        SX40,
        A810,
        A4000
    }
}
