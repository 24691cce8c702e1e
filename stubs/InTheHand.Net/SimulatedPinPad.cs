// Stand-in for the Sunyard VI218 pin-pad reader: a plain simulated device behind the stream of a
// connected BluetoothClient. It is not the real reader and enciphers nothing.
//
// Readers in range: PINPAD_DEVICES, "address=name" pairs split by ';' (unset: one reader).
// The card it is given, read when a connection opens: PINPAD_CARD = chip (default), chip-sign,
// stripe, timeout (reply code 146), none (no reply to EMV step 1 until the connection closes) or
// drop (the reader drops the link at EMV step 1).
// The link, read when a connection opens: PINPAD_PACKET, the most bytes one read returns (unset:
// a whole reply); PINPAD_BUSY, how many times the reader answers each command with the busy reply
// CC FF before it carries it out (unset: 0). Replies come in after the read has started waiting.
//
// Card data form shared with the payment service stand-in (stubs/ApiServer/Program.cs):
// ASCII text "<type>;<pan>;<cvm>", type "chip" or "stripe", cvm "pin" or "sign".
//  - chip, EMV step 1 reply: 01 00, big-endian text length, the text padded with 00 bytes to a
//    multiple of 8, 90 00.
//  - stripe, EMV step 1 reply: 00 00, big-endian text length, the text, 1A, the third track's
//    text, 90 00.
//  - EMV step 2 reply: 00 00, the step 1 command data (amount, date, time) padded with 00 bytes
//    to a multiple of 8, 90 00.
// Host frames: AA 55, little-endian payload length, payload, 2 CRC bytes (not checked).
// Reply frames: AA 55, little-endian payload length, payload ending in SW1 SW2, 2 bytes 00 00.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    class SimulatedPinPad : Stream
    {
        const string DefaultDevices = "00:1B:35:00:21:80=VI218 Simulated";
        const string CardPan = "4276380012345678";
        const string ThirdTrack = "TEST/CARDHOLDER";
        static readonly byte[] Ok = { 0x90, 0x00 };

        readonly object sync = new object();
        readonly List<byte> fromHost = new List<byte>();
        readonly List<byte> toHost = new List<byte>();
        readonly SemaphoreSlim replyArrived = new SemaphoreSlim(0);
        readonly Random random = new Random();
        readonly string card;
        readonly string serial;
        readonly int packet;
        readonly int busy;
        int busyReplies;
        bool authenticated;
        byte[] transactionData = new byte[0];

        internal SimulatedPinPad(BluetoothAddress address, string card)
        {
            this.card = string.IsNullOrEmpty(card) ? "chip" : card;
            serial = (address.Value % 100000000).ToString("D8");
            packet = int.TryParse(Environment.GetEnvironmentVariable("PINPAD_PACKET"), out int size) ? size : int.MaxValue;
            int.TryParse(Environment.GetEnvironmentVariable("PINPAD_BUSY"), out busy);
        }

        internal bool Closed { get; private set; }

        internal static IEnumerable<BluetoothDeviceInfo> InRange()
        {
            string setting = Environment.GetEnvironmentVariable("PINPAD_DEVICES");
            foreach (string pair in (string.IsNullOrEmpty(setting) ? DefaultDevices : setting).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                yield return new BluetoothDeviceInfo(BluetoothAddress.Parse(parts[0].Trim()), parts.Length > 1 ? parts[1] : parts[0]);
            }
        }

        #region Device

        /// <summary>
        /// The reply to one command APDU (CLA INS P1 P2 [Lc Lc data]), or null for no reply.
        /// </summary>
        byte[] Answer(byte[] apdu)
        {
            byte cla = apdu[0], ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
            if (cla == 0x80 && ins == 0x14)
            {
                byte[] challenge = new byte[16];
                random.NextBytes(challenge);
                return challenge.Concat(Ok).ToArray();
            }
            if (cla == 0x80 && ins == 0x13)
            {
                authenticated = true;
                return Ok;
            }
            if (!authenticated)
            {
                // Security status not satisfied: every other command waits for the authentication.
                return new byte[] { 0x69, 0x82 };
            }
            if (cla == 0x7E && ins == 0x44 && p1 == 0x02 && p2 == 0x01)
            {
                return Encoding.ASCII.GetBytes(serial).Concat(Ok).ToArray();
            }
            if (cla == 0x7E && ins == 0x41 && p2 == 0x00)
            {
                transactionData = apdu.Skip(6).ToArray();
                return CardPresented();
            }
            if (cla == 0x7E && ins == 0x41 && p2 == 0x01)
            {
                return new byte[2].Concat(Padded(transactionData)).Concat(Ok).ToArray();
            }
            // Instruction not supported.
            return new byte[] { 0x6D, 0x00 };
        }

        byte[] CardPresented()
        {
            switch (card)
            {
                case "none":
                    return null;
                case "drop":
                    Closed = true;
                    replyArrived.Release();
                    return null;
                case "timeout":
                    return new byte[] { 146 }.Concat(Ok).ToArray();
                case "stripe":
                    byte[] track = Encoding.ASCII.GetBytes("stripe;" + CardPan + ";sign");
                    return Header(0x00, track.Length).Concat(track).Concat(new byte[] { 0x1A })
                        .Concat(Encoding.ASCII.GetBytes(ThirdTrack)).Concat(Ok).ToArray();
                default:
                    byte[] chipData = Encoding.ASCII.GetBytes("chip;" + CardPan + (card == "chip-sign" ? ";sign" : ";pin"));
                    return Header(0x01, chipData.Length).Concat(Padded(chipData)).Concat(Ok).ToArray();
            }
        }

        static byte[] Header(byte type, int length)
        {
            return new byte[] { type, 0x00, (byte)(length / 256), (byte)(length % 256) };
        }

        static byte[] Padded(byte[] data)
        {
            byte[] padded = new byte[(data.Length + 7) / 8 * 8];
            Array.Copy(data, padded, data.Length);
            return padded;
        }

        #endregion

        #region Stream

        /// <summary>
        /// Takes the host's bytes and answers each whole frame at once.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (sync)
            {
                if (Closed)
                {
                    throw new ObjectDisposedException(nameof(SimulatedPinPad));
                }
                fromHost.AddRange(buffer.Skip(offset).Take(count));
                while (fromHost.Count >= 4)
                {
                    if (fromHost[0] != 0xAA || fromHost[1] != 0x55)
                    {
                        fromHost.RemoveAt(0);
                        continue;
                    }
                    int length = fromHost[2] + fromHost[3] * 256;
                    if (fromHost.Count < length + 6)
                    {
                        break;
                    }
                    bool answerBusy = busyReplies < busy;
                    busyReplies = answerBusy ? busyReplies + 1 : 0;
                    byte[] reply = answerBusy ? new byte[] { 0xCC, 0xFF } : Answer(fromHost.GetRange(4, length).ToArray());
                    fromHost.RemoveRange(0, length + 6);
                    if (reply != null)
                    {
                        toHost.AddRange(new byte[] { 0xAA, 0x55, (byte)(reply.Length % 256), (byte)(reply.Length / 256) });
                        toHost.AddRange(reply);
                        toHost.AddRange(new byte[2]);
                        replyArrived.Release();
                    }
                }
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            Write(buffer, offset, count);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Waits for a reply; returns 0 once the connection is closed.
        /// </summary>
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await Task.Yield();
            while (true)
            {
                lock (sync)
                {
                    if (toHost.Count > 0)
                    {
                        int taken = Math.Min(Math.Min(count, toHost.Count), packet);
                        toHost.CopyTo(0, buffer, offset, taken);
                        toHost.RemoveRange(0, taken);
                        return taken;
                    }
                    if (Closed)
                    {
                        return 0;
                    }
                }
                await replyArrived.WaitAsync(cancellationToken);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        protected override void Dispose(bool disposing)
        {
            lock (sync)
            {
                Closed = true;
                replyArrived.Release();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        #endregion
    }
}
