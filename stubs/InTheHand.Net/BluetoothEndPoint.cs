// Stand-in for 32feet's InTheHand.Net.BluetoothEndPoint: a reader's address and the service to
// connect to.
using System;

namespace InTheHand.Net
{
    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; }

        public Guid Service { get; }
    }
}
