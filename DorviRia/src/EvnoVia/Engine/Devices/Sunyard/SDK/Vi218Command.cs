/*
 * Builds APDU commands for a Vi218 device, sends each over the Bluetooth link and returns what
 * came back. Every method fills a CommandAPDU with its case, class, instruction, P1/P2, length
 * bytes and optional data. It packs the command with APDUHelper, sends it with
 * BluetoothHelper.SendData, awaits BluetoothHelper.RecvData, and unpacks the reply into a
 * Vi218CommandDataMOD. GetRandom requests 16 bytes, and ExternAuth accepts only a 16-byte input.
 */
using System;
using System.Threading.Tasks;

namespace EvnoVia.Engine.Devices.Sunyard.SDK
{
    class Vi218Command
    {
        #region Internal Random analog authentication

        /// <summary>
        /// Case 2 command with no data sent; Le asks for 0x0010 = 16 bytes, with the high byte in
        /// byLe[0] and the low byte in byLe[1].
        /// </summary>
        internal static async Task<Vi218CommandDataMOD> GetRandom()
        {
            var capdu = new CommandAPDU ();
            capdu.byCase = CommandCaseEnum.CASE_2;
            capdu.byCLA = 0x80;
            capdu.byINS = 0x14;
            capdu.byP1 = 0x00;
            capdu.byP2 = 0x00;
            capdu.byLe[0] = 0x00;
            capdu.byLe[1] = 0x10;

            var cdmodel = new Vi218CommandDataMOD();
            cdmodel.SendData = APDUHelper.PackCommandAPDU(capdu);
            // SendData is not awaited; RecvData is awaited afterwards for the reply. The model
            // keeps the packed bytes and the raw reply as well as the parsed response, so callers
            // can inspect any of them.
            BluetoothHelper.SendData(cdmodel.SendData);
            cdmodel.RecvData = await BluetoothHelper.RecvData();
            cdmodel.Rapdu = APDUHelper.UnpackResponseAPDU(cdmodel.RecvData);

            return cdmodel;
        }

        #endregion
        #region External authentication

        internal static async Task<Vi218CommandDataMOD> ExternAuth(byte[] random)
        {
            // Any input other than exactly 16 bytes returns null before anything is packed or
            // sent, so callers must check for null.
            if (random.Length != 16)
            {
                return null;
            }
            var capdu = new CommandAPDU ();
            capdu.byCase = CommandCaseEnum.CASE_3;
            capdu.byCLA = 0x80;
            capdu.byINS = 0x13;
            capdu.byP1 = 0x00;
            capdu.byP2 = 0x00;
            // Lc is fixed at 0x0010 = 16, matching the 16-byte input length handed to the DES call
            // below.
            capdu.byLc[0] = 0x00;
            capdu.byLc[1] = 0x10;

            // The key comes from a fixed hex string. The random is passed to PubCrypt_DESECB with
            // mode 'E', and capdu.strData is the output buffer that becomes the command data.
            var data = CodingHelper.HexStrToByte("FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF");
            Pub_DES.PubCrypt_DESECB(capdu.strData, random, random.Length, data, data.Length, 'E');

            var cdmodel = new Vi218CommandDataMOD();
            cdmodel.SendData = APDUHelper.PackCommandAPDU(capdu);
            BluetoothHelper.SendData(cdmodel.SendData);
            cdmodel.RecvData = await BluetoothHelper.RecvData();
            cdmodel.Rapdu = APDUHelper.UnpackResponseAPDU(cdmodel.RecvData);

            return cdmodel;
        }

        #endregion
        #region Get magnetic stripe data

        internal static async Task<Vi218CommandDataMOD> GetTrackData(byte P2)
        {
            var capdu = new CommandAPDU ();
            capdu.byCase = CommandCaseEnum.CASE_2;
            capdu.byCLA = 0x80;
            capdu.byINS = 0x21;
            capdu.byP1 = 0x00;
            // P2 is passed through from the caller unchanged; no data is sent and both Lc bytes
            // are set to zero.
            capdu.byP2 = P2;
            capdu.byLc[0] = 0x00;
            capdu.byLc[1] = 0x00;

            var cdmodel = new Vi218CommandDataMOD();
            cdmodel.SendData = APDUHelper.PackCommandAPDU(capdu);
            BluetoothHelper.SendData(cdmodel.SendData);
            cdmodel.RecvData = await BluetoothHelper.RecvData();
            cdmodel.Rapdu = APDUHelper.UnpackResponseAPDU(cdmodel.RecvData);

            return cdmodel;
        }

        #endregion
        #region IC Transparent command

        /// <summary>
        /// Class 0x7E, instruction 0x41; P1 and P2 come straight from the caller.
        /// </summary>
        internal static async Task<Vi218CommandDataMOD> ICTrans(byte P1, byte P2, byte[] data = null)
        {
            var capdu = new CommandAPDU ();
            capdu.byCase = CommandCaseEnum.CASE_3;
            capdu.byCLA = 0x7E;
            capdu.byINS = 0x41;
            capdu.byP1 = P1;
            capdu.byP2 = P2;
            // With null data, Lc keeps its initial value and nothing is copied. Otherwise the
            // length is split high byte first: 300 bytes gives 300/256 = 1 and 300%256 = 44, so Lc
            // = 0x01 0x2C. Above 65535 bytes the high-byte cast keeps only the low 8 bits, so
            // 70000 bytes gives 273, which becomes 17.
            if (data != null)
            {
                capdu.byLc[0] = (byte)(data.Length / 256);
                capdu.byLc[1] = (byte)(data.Length % 256);
                Array.Copy(data, capdu.strData, data.Length);
            }

            var cdmodel = new Vi218CommandDataMOD();
            cdmodel.SendData = APDUHelper.PackCommandAPDU(capdu);
            BluetoothHelper.SendData(cdmodel.SendData);
            cdmodel.RecvData = await BluetoothHelper.RecvData();
            cdmodel.Rapdu = APDUHelper.UnpackResponseAPDU(cdmodel.RecvData);

            return cdmodel;
        }

        #endregion
        #region Custom Commands

        /// <summary>
        /// Same framing as ICTrans but with instruction 0x44, so the same null-data and two-byte
        /// length rules apply.
        /// </summary>
        internal static async Task<Vi218CommandDataMOD> SendCustomCommand(Byte P1, Byte P2, Byte[] data = null)
        {
            var capdu = new CommandAPDU ();
            capdu.byCase = CommandCaseEnum.CASE_3;
            capdu.byCLA = 0x7E;
            capdu.byINS = 0x44;
            capdu.byP1 = P1;
            capdu.byP2 = P2;
            if (data != null)
            {
                capdu.byLc[0] = (byte)(data.Length / 256);
                capdu.byLc[1] = (byte)(data.Length % 256);
                Array.Copy(data, capdu.strData, data.Length);
            }

            var cdmodel = new Vi218CommandDataMOD();
            cdmodel.SendData = APDUHelper.PackCommandAPDU(capdu);
            BluetoothHelper.SendData(cdmodel.SendData);
            cdmodel.RecvData = await BluetoothHelper.RecvData();
            cdmodel.Rapdu = APDUHelper.UnpackResponseAPDU(cdmodel.RecvData);

            return cdmodel;
        }

        #endregion
        #region Dynamic display text

        /// <summary>
        /// P1 comes from the caller and P2 is fixed at 0x00. Data may be null, in which case no
        /// payload is sent and Lc is left as initialised.
        /// </summary>
        internal static async Task<Vi218CommandDataMOD> DisplayText(Byte P1, Byte[] data)
        {
            var capdu = new CommandAPDU ();
            capdu.byCase = CommandCaseEnum.CASE_3;
            capdu.byCLA = 0x7E;
            capdu.byINS = 0x13;
            capdu.byP1 = P1;
            capdu.byP2 = 0x00;
            if (data != null)
            {
                capdu.byLc[0] = (byte)(data.Length / 256);
                capdu.byLc[1] = (byte)(data.Length % 256);
                Array.Copy(data, capdu.strData, data.Length);
            }

            var cdmodel = new Vi218CommandDataMOD();
            cdmodel.SendData = APDUHelper.PackCommandAPDU(capdu);
            BluetoothHelper.SendData(cdmodel.SendData);
            cdmodel.RecvData = await BluetoothHelper.RecvData();
            cdmodel.Rapdu = APDUHelper.UnpackResponseAPDU(cdmodel.RecvData);

            return cdmodel;
        }

        #endregion
        #region Get Password

        /// <summary>
        /// Le asks for 0x0008 = 8 bytes; no data is sent.
        /// </summary>
        internal static async Task<Vi218CommandDataMOD> GetPin()
        {
            var capdu = new CommandAPDU ();
            capdu.byCase = CommandCaseEnum.CASE_2;
            capdu.byCLA = 0x80;
            capdu.byINS = 0x18;
            capdu.byP1 = 0x00;
            capdu.byP2 = 0x00;
            capdu.byLe[0] = 0x00;
            capdu.byLe[1] = 0x08;

            var cdmodel = new Vi218CommandDataMOD();
            cdmodel.SendData = APDUHelper.PackCommandAPDU(capdu);
            BluetoothHelper.SendData(cdmodel.SendData);
            cdmodel.RecvData = await BluetoothHelper.RecvData();
            cdmodel.Rapdu = APDUHelper.UnpackResponseAPDU(cdmodel.RecvData);

            return cdmodel;
        }

        #endregion
        #region Get Passwordless Secret

        /// <summary>
        /// Class 0x7E with instruction 0x14, the same instruction byte GetRandom uses under class
        /// 0x80. Le asks for 8 bytes and P2 comes from the caller.
        /// </summary>
        internal static async Task<Vi218CommandDataMOD> GetSafeCode(Byte P2)
        {
            var capdu = new CommandAPDU ();
            capdu.byCase = CommandCaseEnum.CASE_2;
            capdu.byCLA = 0x7E;
            capdu.byINS = 0x14;
            capdu.byP1 = 0x00;
            capdu.byP2 = P2;
            capdu.byLe[0] = 0x00;
            capdu.byLe[1] = 0x08;

            var cdmodel = new Vi218CommandDataMOD();
            cdmodel.SendData = APDUHelper.PackCommandAPDU(capdu);
            BluetoothHelper.SendData(cdmodel.SendData);
            cdmodel.RecvData = await BluetoothHelper.RecvData();
            cdmodel.Rapdu = APDUHelper.UnpackResponseAPDU(cdmodel.RecvData);

            return cdmodel;
        }

        #endregion
    }
}
