/*
 * Drives a Bluetooth card reader through a payment: connection, an initialization handshake, a
 * two-step card transaction and text display, with results handed out only through events. Connect
 * resets the shared BluetoothHelper link, connects, then runs GetRandom, GetAuth and GetSerial in
 * that order; GetSerial raises ReaderReady. StartTransaction begins EMVStep1, which sends the
 * amount and current time and then acts on the first reply byte. That byte leads to
 * magnetic-stripe data, an error event, or, for chip and contactless cards, ICEData1Received
 * followed by EMVStep2 and ICEData2Received. Each handshake and transaction step resends its
 * command, with no limit, while the reply starts with 0xCC 0xFF.
 */
using EvnoVia.Engine.Helpers;
using EvnoVia.Engine.Models;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Compatibility;

namespace EvnoVia.Engine.Devices.Sunyard
{
    using SDK;

    class SunyardReader
    {
        #region Declares

        internal event Action<string> ReaderReady;
        internal event Action<string, string> MagneticDataReceived;
        internal event Action<string> ICEData1Received;
        internal event Action<string> ICEData2Received;
        internal event Action<string> ErrorOccured;
        internal string ReaderSN;
        ResourceLoader resourceLoader;
        /// <summary>
        /// Counts EMVStep2 resends after a 0x69 0x85 reply; it is reset only when EMVStep1 resends
        /// after a 0xCC 0xFF reply.
        /// </summary>
        int emvRetryCounter;

        #endregion

        #region Constructors

        internal SunyardReader(ResourceLoader resourceLoader)
        {
            this.resourceLoader = resourceLoader;
        }

        #endregion

        #region Device Communication & Initilization

        internal async Task<bool> Connect(BluetoothDeviceModel device)
        {
            bool isSuccess = false;

            // Clear connections
            BluetoothHelper.DisconnectDevice();

            // Connect to device by bluetooth device info object
            if (isSuccess = await BluetoothHelper.ConnectDevice(device))
                await InitializeReader();

            return isSuccess;
        }

        internal async Task Disconnect()
        {
            BluetoothHelper.DisconnectDevice();
        }

        internal async Task InitializeReader()
        {
            // GetRandom must run before GetAuth, because GetAuth sends the 16 bytes GetRandom
            // copies into this array.
            byte[] RandomNum = new byte[16];

            // Initilize reader
            await GetRandom(RandomNum);
            await GetAuth(RandomNum);
            await GetSerial();
        }

        async Task GetSerial()
        {
            Vi218CommandDataMOD retObj = await Vi218Command.SendCustomCommand(0x02, 0x01);
            if (retObj.RecvData[0] != 0xCC || retObj.RecvData[1] != 0xFF)
            {
                byte[] SNBytes = new byte[8];
                // The first 8 reply bytes are read as decimal digit text, parsed to a long and
                // shown as lowercase hex. For example, "00001234" becomes 1234 and then "4d2";
                // non-digit text makes long.Parse throw.
                Array.Copy(retObj.RecvData, SNBytes, SNBytes.Length);
                long serialNumber = long.Parse(Encoding.UTF8.GetString(SNBytes, 0, SNBytes.Length));
                var serial = serialNumber.ToString("x2");

                if (ReaderReady != null)
                    ReaderReady(serial);
            }
            else
            {
                await GetSerial();
            }
        }

        async Task GetAuth(byte[] random)
        {
            Vi218CommandDataMOD retObj = await Vi218Command.ExternAuth(random);
            // Any reply not starting with 0xCC 0xFF ends this step; its content is not inspected
            // further.
            if (retObj.RecvData[0] != 0xCC || retObj.RecvData[1] != 0xFF)
            {
                return;
            }

            await GetAuth(random);
        }

        async Task<Vi218CommandDataMOD> GetRandom(byte[] RandomNum)
        {
            Vi218CommandDataMOD retObj = await Vi218Command.GetRandom();
            if (retObj.RecvData[0] != 0xCC || retObj.RecvData[1] != 0xFF)
            {
                // The random bytes come from the response APDU data buffer, not from RecvData; 16
                // are copied because the caller's array is 16 long.
                Array.Copy(retObj.Rapdu.strData, RandomNum, RandomNum.Length);
                return retObj;
            }
            else
            {
                await GetRandom(RandomNum);
                return retObj;
            }

        }

        #endregion

        #region EMV Transaction

        byte GetSupportedCards()
        {
            // Bits 1, 2, 8, 64 and 128 combine to 0xCB (203), the first ICTrans argument in both
            // transaction steps.
            byte supportAll =
                2 | 1 | 64 | 8 | 128;

            return supportAll;
        }

        internal async Task StartTransaction(decimal amount)
        {
            // EMVStep1 is started without await, so this task completes before the reader answers;
            // outcomes arrive only through the events.
            EMVStep1(amount);
        }

        internal async Task EMVStep1(decimal amount)
        {
            var now = DateTime.Now;
            // The amount is scaled to minor units, truncated toward zero and padded to 12 digits,
            // e.g. 12.345 becomes "000000001234". A value beyond int range throws
            // OverflowException, and a negative one adds a '-' that HexStrToByte rejects.
            string t_money = ((int)(amount * 100)).ToString().PadLeft(12, '0');
            string t_date = now.ToString("yyMMdd");
            // 24-hour clock, e.g. 15:05:09 is sent as "150509".
            string t_time = now.ToString("HHmmss");

            // Hex layout: "3C", 12 amount digits, yyMMdd, HHmmss, "00FFFF". Every piece is made of
            // hex digits with an even length, as HexStrToByte requires.
            byte[] cmd_data1 = CodingHelper.HexStrToByte(string.Format(@"{0}{1}{2}{3}{4}", "3C", t_money, t_date, t_time, "00FFFF"));

            Vi218CommandDataMOD retObj = await Vi218Command.ICTrans(GetSupportedCards(), 0x00, cmd_data1);
            // A null reply is reported as a disconnected reader and ends the transaction.
            if (retObj.RecvData == null)
            {
                if (ErrorOccured != null)
                    ErrorOccured(resourceLoader.GetString("strReaderDisconnected"));
                return;
            }
            if (retObj.RecvData[0] != 0xCC || retObj.RecvData[1] != 0xFF)
            {
                // The first reply byte picks the card or outcome type through the
                // PaymentTypeAttribute values on SunyardPaymentType.
                SunyardPaymentType paymentType = ParsePaymentTypeCode(retObj.RecvData[0]);
                switch (paymentType)
                {
                    case SunyardPaymentType.ChipCard:
                    case SunyardPaymentType.NfcCard:
                        byte[] pszRecvInfoBuf = retObj.RecvData;

                        // Bytes 2 and 3 give the data length high byte first, unlike the low-first
                        // frame length in BluetoothHelper. For example, 0x00 0x13 gives 19, which
                        // is padded up to 24 below.
                        int msgLength = pszRecvInfoBuf[2] * 256 + pszRecvInfoBuf[3];
                        if (msgLength == 0)
                        {
                            // Error
                            if (ErrorOccured != null)
                                ErrorOccured(resourceLoader.GetString("strPaymentDenied"));
                            break;
                        }
                        int CData1Length = ((msgLength + 7) / 8) * 8;
                        // The reply must hold the 4 header bytes plus the padded length; otherwise
                        // a chip error is reported instead of copying past the end.
                        if (pszRecvInfoBuf.Length - 4 < CData1Length)
                        {
                            if (ErrorOccured != null)
                                ErrorOccured(resourceLoader.GetString("strCardChipError"));
                            break;
                        }
                        byte[] CData1 = new byte[CData1Length];

                        Array.Copy(pszRecvInfoBuf, 4, CData1, 0, CData1Length);
                        string strCData1 = StringUtils.ToHexString(CData1);

                        if (ICEData1Received != null)
                            ICEData1Received(strCData1);

                        // EMVStep2 is not awaited, so this method can return before
                        // ICEData2Received fires.
                        EMVStep2();
                        break;
                    case SunyardPaymentType.TrackCard:

                        string track = StringUtils.ToHexString(retObj.RecvData);
                        // The hex text is split at each "1A"; the last piece is turned back into
                        // bytes and decoded as UTF-8 for the second event argument.
                        var trackParts = track.Split(new string[] { "1A" }, StringSplitOptions.None);

                        byte[] thirdTrackBytes = StringToByteArray(trackParts[trackParts.Length - 1]);
                        string thirdTrack = Encoding.UTF8.GetString(thirdTrackBytes, 0, thirdTrackBytes.Length);

                        // The first event argument is the whole reply as hex without its first 8
                        // characters.
                        track = track.Remove(0, 8);

                        if (MagneticDataReceived != null)
                            MagneticDataReceived(track, thirdTrack);

                        break;
                    case SunyardPaymentType.OperationCanceled:
                        if (ErrorOccured != null)
                            ErrorOccured(resourceLoader.GetString("strOperationCanceled"));
                        break;
                    case SunyardPaymentType.ErrorReadingMagCard:
                        if (ErrorOccured != null)
                            ErrorOccured(resourceLoader.GetString("strMagneticStripeError"));
                        break;
                    case SunyardPaymentType.ErrorReadingICCard:
                        if (ErrorOccured != null)
                            ErrorOccured(resourceLoader.GetString("strCardChipError"));
                        break;
                    case SunyardPaymentType.CardTimeout:
                        if (ErrorOccured != null)
                            ErrorOccured(resourceLoader.GetString("strCardTimeout"));
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // The resend takes a fresh date and time from the clock and clears the EMVStep2
                // retry count.
                emvRetryCounter = 0;
                await EMVStep1(amount);
            }
        }

        /// <summary>
        /// Takes each pair of hex characters as one byte, e.g. "4142" gives 0x41 0x42; an
        /// odd-length string throws on its last single character.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                .ToArray();
        }

        internal async Task EMVStep2()
        {
            Vi218CommandDataMOD retObj = await Vi218Command.ICTrans(GetSupportedCards(), 0x01);
            if (retObj.RecvData[0] != 0xCC || retObj.RecvData[1] != 0xFF)
            {
                // A reply of exactly 0x69 0x85 is resent once while emvRetryCounter is 0; a later
                // such reply reports a chip error.
                if (retObj.RecvData.Length == 2 && retObj.RecvData[0] == 0x69 && retObj.RecvData[1] == 0x85)
                {
                    if (emvRetryCounter < 1)
                    {
                        // The resend is not awaited, and the counter is raised after the call
                        // starts.
                        EMVStep2();
                        emvRetryCounter++;
                        return;
                    }
                    else
                    {
                        if (ErrorOccured != null)
                            ErrorOccured(resourceLoader.GetString("strCardChipError"));
                        return;
                    }
                }

                byte[] pszRecvInfoBuf = retObj.RecvData;
                // Skips 2 leading bytes and rounds the remaining length minus 2 up to a multiple
                // of 8, e.g. a 20-byte reply gives 16 and a 21-byte reply 24, the 17 data bytes
                // padded with zeros.
                var dataLength = ((pszRecvInfoBuf.Length - 2 - 2 + 7) / 8) * 8;
                byte[] CData2 = new byte[dataLength];

                // The last 2 bytes are left out of the copy. A reply of 4 bytes or fewer gives an
                // empty CData2, and Math.Max keeps the count from going negative.
                Array.Copy(pszRecvInfoBuf, 2, CData2, 0, Math.Max(pszRecvInfoBuf.Length - 2 - 2, 0));
                string strCData2 = StringUtils.ToHexString(CData2);

                if (ICEData2Received != null)
                    ICEData2Received(strCData2);
            }
            else
            {
                await EMVStep2();
            }
        }

        #endregion

        #region Misc

        internal async Task ShowMessage(string str)
        {
            // Each Cyrillic letter becomes two bytes: 0xA7, then 0xA1 plus its index for capitals
            // or 0xD1 plus its index for small letters. For example, 'Б' gives 0xA7 0xA2; other
            // characters go as UTF-8.
            string upperCaseLetters = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ";
            string lowerCaseLetters = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";

            List<byte> formattedMessage = new List<byte>();

            for (int i = 0; i < str.Length; i++)
            {
                int upperIndex = upperCaseLetters.IndexOf(str[i]);
                if (upperIndex >= 0)
                {
                    formattedMessage.Add(0xA7);
                    formattedMessage.Add((byte)(0xA1 + upperIndex));
                }
                else
                {
                    int lowerIndex = lowerCaseLetters.IndexOf(str[i]);
                    if (lowerIndex >= 0)
                    {
                        formattedMessage.Add(0xA7);
                        formattedMessage.Add((byte)(0xD1 + lowerIndex));
                    }
                    else
                        formattedMessage.AddRange(Encoding.UTF8.GetBytes(new char[] { str[i] }));
                }
            }

            // The first argument is a random value from 1 to 4, since Next(4) returns 0 to 3.
            await Vi218Command.DisplayText((byte)(new Random().Next(4) + 1), formattedMessage.ToArray());
        }


        /// <summary>
        /// Scans the enum's fields for a PaymentTypeAttribute whose P1 equals rawType and returns
        /// the first match in Enum.GetValues order. With no match it returns Unknown; the
        /// reflection runs again on every call.
        /// </summary>
        internal static SunyardPaymentType ParsePaymentTypeCode(byte rawType)
        {
            Type t = typeof(SunyardPaymentType);
            var ti = t.GetTypeInfo();
            foreach (var fi in Enum.GetValues(t))
            {
                var customAttr = ti.GetDeclaredField(fi.ToString()).GetCustomAttribute<PaymentTypeAttribute>();
                if (customAttr != null && customAttr.P1 == rawType)
                    return (SunyardPaymentType)fi;
            }

            return SunyardPaymentType.Unknown;
        }

        #endregion
    }
}
