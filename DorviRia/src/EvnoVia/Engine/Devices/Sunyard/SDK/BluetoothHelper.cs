/*
 * Finds nearby Bluetooth devices and runs a framed byte exchange with one of them over the Serial
 * Port Profile service. Every member shares one static BluetoothClient, cli, and the _connected
 * flag. ConnectDevice connects that client, SendData and RecvData use its stream, and
 * DisconnectDevice disposes it and puts a fresh one in its place. Outgoing frames are 0xAA 0x55, a
 * two-byte payload length (low byte first), the payload and a two-byte CRC. Incoming frames are
 * read as a four-byte header whose bytes 2 and 3 give the payload length, followed by that payload
 * and two more bytes.
 */
using InTheHand.Net.Sockets;
using EvnoVia.Engine.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using InTheHand.Net;
using System.Net.Sockets;

namespace EvnoVia.Engine.Devices.Sunyard.SDK
{
    class BluetoothHelper
    {
        #region Device Scanner
        const ushort SdpServiceNameAttributeId = 0x0100;
        const byte SdpServiceNameAttributeType = (byte)((4 << 3) | 5);

        internal static event Action readerDisconnected;

        /// <summary>
        /// The well-known Bluetooth Serial Port Profile service class UUID; ConnectDevice opens
        /// this service on the chosen device.
        /// </summary>
        static readonly Guid SerialPortServiceUuid = Guid.Parse("00001101-0000-1000-8000-00805F9B34FB");

        static async Task<List<BluetoothDeviceModel>> FindDevicesNative()
        {
            // DiscoverDevices runs on the shared client cli and is not awaited, so the call blocks
            // until the inquiry ends. Each result keeps its address string as Id, which
            // ConnectDevice later parses back into a BluetoothAddress.
            BluetoothDeviceInfo[] devices = cli.DiscoverDevices();
            List<BluetoothDeviceModel> returnedList = new List<BluetoothDeviceModel>(); ;
            foreach (BluetoothDeviceInfo deviceInfo in devices)
            {
                returnedList.Add(new BluetoothDeviceModel { Id = deviceInfo.DeviceAddress.ToString(), Name = deviceInfo.DeviceName });
            }

            return returnedList;
        }

        static async Task<List<BluetoothDeviceModel>> FindDevicesBySerivece()
        {
            BluetoothDeviceInfo[] devices = cli.DiscoverDevices();
            List<BluetoothDeviceModel> returnedList = new List<BluetoothDeviceModel>(); ;
            foreach (BluetoothDeviceInfo deviceInfo in devices)
            {
                returnedList.Add(new BluetoothDeviceModel { Id = deviceInfo.DeviceAddress.ToString(), Name = deviceInfo.DeviceName });
            }

            return returnedList;
        }

        internal static async Task<List<BluetoothDeviceModel>> GetDeviceList()
        {
            try
            {
                // Any exception from the first discovery is dropped and discovery runs again
                // through FindDevicesBySerivece; an exception there reaches the caller.
                return await FindDevicesNative();
            }
            catch (Exception) { }

            return await FindDevicesBySerivece();
        }

        #endregion

        #region Device Communiction

        /// <summary>
        /// Set only after cli.Connect returns and cleared only by DisconnectDevice, so it stays
        /// true if the link drops on its own.
        /// </summary>
        static bool _connected = false;
        private static BluetoothClient cli = new BluetoothClient(); // Current Bluetooth Connection

        internal static async Task<bool> ConnectDevice(BluetoothDeviceModel info)
        {
            // An existing connection is kept even when info names another device;
            // SunyardReader.Connect calls DisconnectDevice first to force a new link.
            if (_connected)
                return true;
            var blueAddr = BluetoothAddress.Parse(info.Id);
            BluetoothEndPoint ep = new BluetoothEndPoint(blueAddr, SerialPortServiceUuid);

            // Connect blocks and throws on failure, leaving _connected false; a malformed Id makes
            // BluetoothAddress.Parse throw before that.
            cli.Connect(ep);
            _connected = true;

            return true;
        }

        static async Task<bool> CheckConnection()
        {
            if (!cli.Connected)
                return false;

            // Reads up to 4 bytes as a probe; a read of 0 means the remote side closed the stream,
            // and any bytes read here are consumed and discarded.
            byte[] tempReceive = new byte[4];
            var count = await cli.GetStream().ReadAsync(tempReceive, 0, tempReceive.Length);
            if (count == 0)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Also replaces a client whose link the reader has dropped, since a client connects once.
        /// </summary>
        internal static void DisconnectDevice()
        {
            if (_connected)
            {
                cli.Dispose();
                cli = new BluetoothClient();
                _connected = false;
            }
        }

        /// <summary>
        /// CRC-16 over the first len bytes, bit-reflected with polynomial 0x8408, start value
        /// 0xFFFF and no final XOR.
        /// </summary>
        static ushort CRCCalcProc(byte[] Src, int len)
        {
            ushort i, crc = 0xFFFF;
            byte cntr, rltv, crc_hi, crcl;

            for (i = 0; i < len; i++)
            {
                crc ^= Src[i];
                for (cntr = 0; cntr < 8; cntr++)
                {
                    rltv = (byte)(crc & 1);
                    crc >>= 1;
                    crc &= 0x7fff;
                    if (rltv == 1)
                        crc ^= 0x8408;
                    crc &= 0xffff;
                }
            }
            // The two bytes are swapped before returning. A computed 0xABCD comes back as 0xCDAB,
            // so SendData's low-then-high write puts 0xAB and then 0xCD on the wire.
            crc_hi = (byte)(crc % 256);
            crcl = (byte)(crc / 256);
            crc = (ushort)((crc_hi << 8) | crcl);

            return crc;
        }

        /// <summary>
        /// async void, so callers cannot await it. Exceptions raised while building the frame or
        /// starting the write are swallowed, and WriteAsync is not awaited, so its completion is
        /// not observed here.
        /// </summary>
        internal async static void SendData(byte[] sendData)
        {
            try
            {
                List<byte> byteList = new List<byte>();
                byteList.Add(0xAA);
                byteList.Add(0x55);
                // Payload length goes low byte first, e.g. 300 bytes gives 0x2C 0x01; only lengths
                // up to 65535 fit in the two bytes.
                byteList.Add((byte)(sendData.Length % 256));
                byteList.Add((byte)(sendData.Length / 256));
                byteList.AddRange(sendData);
                // The CRC covers only the payload, not the marker or length bytes.
                ushort crc = CRCCalcProc(sendData, sendData.Length);
                byteList.Add((byte)(crc % 256));
                byteList.Add((byte)(crc / 256));
                cli.GetStream().WriteAsync(byteList.ToArray(), 0, byteList.ToArray().Length);
            }
            catch (Exception) { }
        }

        internal async static Task<byte[]> RecvData()
        {
            // Header: two marker bytes, then payload length low byte first. For example, a header
            // of AA 55 05 00 makes the second read take 7 bytes and return the first 5.
            byte[] receive = new byte[4];

            var count = await ReadFully(receive, receive.Length);

            if (count < receive.Length)
            {
                // Fewer than 4 header bytes means the stream closed before a frame arrived;
                // callers get null.
                return null;
            }

            int length = receive[2] + receive[3] * 256;
            receive = new byte[length + 2];
            await ReadFully(receive, length + 2);

            // The two trailing CRC bytes are dropped. If the link closed mid-body, the unread tail
            // stays zero-filled.
            return receive.Take(receive.Length - 2).ToArray();
        }

        /// <summary>
        /// A frame may arrive in several pieces, so reads go on until count bytes are in or the
        /// link closes; returns how many were read.
        /// </summary>
        static async Task<int> ReadFully(byte[] buffer, int count)
        {
            int total = 0, read;
            while (total < count && (read = await cli.GetStream().ReadAsync(buffer, total, count - total)) > 0)
            {
                total += read;
            }
            return total;
        }

        #endregion
    }
}
