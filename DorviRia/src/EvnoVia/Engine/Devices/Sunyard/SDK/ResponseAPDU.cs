/*
 * Holds a smart-card reply: length byLr, status bytes SW1 and SW2, and a fixed 2048-byte data
 * buffer filled in place.
 */
namespace EvnoVia.Engine.Devices.Sunyard.SDK
{
    class ResponseAPDU
    {
        internal ResponseAPDU()
        {
            strData = new byte[2048];
        }

        internal int byLr { get; set; }
        internal byte bySW1 { get; set; }
        internal byte bySW2 { get; set; }
        internal byte[] strData { get; private set; }
    }
}
