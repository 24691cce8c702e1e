// Stand-in for 32feet's InTheHand.Net.Sockets.BluetoothClient. There is no Bluetooth radio here:
// the readers in range are the simulated ones of SimulatedPinPad (PINPAD_DEVICES), and a
// connection's stream is a simulated reader.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace InTheHand.Net.Sockets
{
    public class BluetoothClient : IDisposable
    {
        SimulatedPinPad pinPad;

        public BluetoothDeviceInfo[] DiscoverDevices()
        {
            return SimulatedPinPad.InRange().ToArray();
        }

        /// <summary>
        /// Throws, as a socket does, when no reader with that address is in range, and when this
        /// client has connected before: a client connects once.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            if (pinPad != null)
            {
                throw new SocketException((int)SocketError.IsConnected);
            }
            if (!DiscoverDevices().Any(device => device.DeviceAddress.Equals(remoteEP.Address)))
            {
                throw new SocketException((int)SocketError.HostUnreachable);
            }
            pinPad = new SimulatedPinPad(remoteEP.Address, Environment.GetEnvironmentVariable("PINPAD_CARD"));
        }

        public bool Connected
        {
            get { return pinPad != null && !pinPad.Closed; }
        }

        public Stream GetStream()
        {
            if (pinPad == null)
            {
                throw new InvalidOperationException("The client is not connected.");
            }
            return pinPad;
        }

        /// <summary>
        /// Ends the stream: a read that is waiting returns 0 bytes.
        /// </summary>
        public void Dispose()
        {
            pinPad?.Dispose();
        }
    }
}
