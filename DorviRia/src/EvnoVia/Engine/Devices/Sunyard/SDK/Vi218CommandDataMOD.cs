/*
 * Groups one exchange: the packed command sent, the raw reply and its parsed response.
 */
namespace EvnoVia.Engine.Devices.Sunyard.SDK
{
    class Vi218CommandDataMOD
    {
        internal byte[] SendData { get; set; }
        internal byte[] RecvData { get; set; }
        internal ResponseAPDU Rapdu { get; set; }
    }
}
