namespace EvnoVia.Engine.Models
{
    /// <summary>
    /// Pin-pad reader found by a Bluetooth scan; Id is the reader's Bluetooth address text.
    /// </summary>
    public class BluetoothDeviceModel : IBluetoothDeviceModel
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
