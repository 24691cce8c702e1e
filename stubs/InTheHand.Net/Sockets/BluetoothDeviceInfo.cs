// Stand-in for 32feet's InTheHand.Net.Sockets.BluetoothDeviceInfo: one reader found by a scan.
namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(BluetoothAddress address, string name)
        {
            DeviceAddress = address;
            DeviceName = name;
        }

        public BluetoothAddress DeviceAddress { get; }

        public string DeviceName { get; }
    }
}
