/*
 * Mutable holder for the parts of a smart-card command APDU: case, CLA, INS, P1, P2, two-byte Lc
 * and Le, and a data buffer.
 */
namespace EvnoVia.Engine.Devices.Sunyard.SDK
{
    class CommandAPDU
    {
        internal CommandAPDU()
        {
            // strData has a private setter, so callers fill this 2048-byte array in place rather
            // than replace it.
            strData = new byte[2048];
            byLc = new byte[2];
            byLe = new byte[2];
        }

        internal CommandCaseEnum byCase { get; set; }
        internal byte byCLA { get; set; }
        internal byte byINS { get; set; }
        internal byte[] byLc { get; set; }
        internal byte[] byLe { get; set; }
        internal byte byP1 { get; set; }
        internal byte byP2 { get; set; }
        internal byte[] strData { get; private set; }
    }
}
