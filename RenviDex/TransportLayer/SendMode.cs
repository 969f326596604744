/*
 * Send modes whose integer values SerialThread's transmit loop switches on.
 */
namespace RenviDex.TransportLayer
{
    public enum SendMode
    {
        RAW_MODE = 0,
        DNIP_MODE = 1,
        DNIP_1SHOT_MODE = 2,
        PRO_MODE = 3,
    }
}
