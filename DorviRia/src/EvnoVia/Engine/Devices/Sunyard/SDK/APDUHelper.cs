/*
 * Converts between raw APDU byte arrays and CommandAPDU and ResponseAPDU objects, in both
 * directions. A command is the four header bytes followed by two-byte big-endian Lc and Le fields,
 * placed according to its case. A response is the data followed by SW1 and SW2. The unpack methods
 * reverse the pack methods, and when unpacking a command the case is worked out from the array
 * length alone.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvnoVia.Engine.Devices.Sunyard.SDK
{
    class APDUHelper
    {
        /// <summary>
        /// Header CLA INS P1 P2, then per case: nothing; Le; Lc plus data; or Lc, data and Le. An
        /// unknown case gives null.
        /// </summary>
        internal static byte[] PackCommandAPDU(CommandAPDU capdu)
        {
            // The list starts empty and grows as fields are added, so each case returns an array
            // of exactly the length it built.
            List<byte> retArray = new List<byte>();

            retArray.Add(capdu.byCLA);
            retArray.Add(capdu.byINS);
            retArray.Add(capdu.byP1);
            retArray.Add(capdu.byP2);

            // Big-endian Lc, e.g. { 0x01, 0x02 } means 258 data bytes.
            int lc = capdu.byLc[0] * 256 + capdu.byLc[1];
            switch (capdu.byCase)
            {
                case CommandCaseEnum.CASE_1:
                    {
                        return retArray.ToArray();
                    }
                case CommandCaseEnum.CASE_2:
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            retArray.Add(capdu.byLe[i]);
                        }
                        return retArray.ToArray();
                    }
                case CommandCaseEnum.CASE_3:
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            retArray.Add(capdu.byLc[i]);
                        }

                        // Exactly lc bytes are read from strData, so strData must hold at least
                        // that many; any bytes beyond lc are left out.
                        for (int i = 0; i < lc; i++)
                        {
                            retArray.Add(capdu.strData[i]);
                        }
                        return retArray.ToArray();
                    }
                case CommandCaseEnum.CASE_4:
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            retArray.Add(capdu.byLc[i]);
                        }

                        for (int i = 0; i < lc; i++)
                        {
                            retArray.Add(capdu.strData[i]);
                        }

                        // In case 4, Le comes after the data, e.g. Lc 00 02 gives 4 + 2 + 2 + 2 =
                        // 10 bytes.
                        for (int i = 0; i < 2; i++)
                        {
                            retArray.Add(capdu.byLe[i]);
                        }

                        return retArray.ToArray();
                    }

                default:
                    return null;
            }
        }

        internal static byte[] PackResponseAPDU(ResponseAPDU rapdu)
        {
            // Data first, then SW1 and SW2, so the output is byLr + 2 bytes long.
            byte[] strAPDU = new byte[rapdu.byLr + 2];

            // strData must hold at least byLr bytes; SW1 and SW2 then fill the last two slots.
            for (int i = 0; i < rapdu.byLr; i++)
            {
                strAPDU[i] = rapdu.strData[i];
            }

            strAPDU[rapdu.byLr] = rapdu.bySW1;
            strAPDU[rapdu.byLr + 1] = rapdu.bySW2;

            return strAPDU;
        }


        /// <summary>
        /// The case is inferred from the total length: 4 means case 1, 6 means case 2, Lc + 6 means
        /// case 3, Lc + 8 means case 4. Other lengths give null.
        /// </summary>
        internal static CommandAPDU UnpackCommandAPDU(byte[] strAPDU)
        {
            CommandAPDU pobjCAPDU = new CommandAPDU();

            // A 5-byte array is rejected because Lc and Le take two bytes each, so no case ends
            // after a single byte past the header.
            if (strAPDU.Length >= 4 && strAPDU.Length != 5)
            {
                pobjCAPDU.byCLA = strAPDU[0];
                pobjCAPDU.byINS = strAPDU[1];
                pobjCAPDU.byP1 = strAPDU[2];
                pobjCAPDU.byP2 = strAPDU[3];

                if (strAPDU.Length == 4)
                {
                    pobjCAPDU.byCase = CommandCaseEnum.CASE_1;
                    return pobjCAPDU;
                }
                else if (strAPDU.Length == 6)
                {
                    // byLe and byLc are filled element by element, so the new CommandAPDU must
                    // already provide these arrays.
                    pobjCAPDU.byLe[0] = strAPDU[4];
                    pobjCAPDU.byLe[1] = strAPDU[5];
                    pobjCAPDU.byCase = CommandCaseEnum.CASE_2;
                    return pobjCAPDU;
                }
                else if (strAPDU.Length == strAPDU[4] * 256 + strAPDU[5] + 6)
                {
                    pobjCAPDU.byLc[0] = strAPDU[4];
                    pobjCAPDU.byLc[1] = strAPDU[5];

                    int nDataLen = strAPDU[4] * 256 + strAPDU[5];

                    for (int i = 0; i < nDataLen; i++)
                    {
                        pobjCAPDU.strData[i] = strAPDU[6 + i];
                    }
                    pobjCAPDU.byCase = CommandCaseEnum.CASE_3;
                    return pobjCAPDU;
                }
                else if (strAPDU.Length == strAPDU[4] * 256 + strAPDU[5] + 8)
                {
                    pobjCAPDU.byLc[0] = strAPDU[4];
                    pobjCAPDU.byLc[1] = strAPDU[5];

                    int nDataLen = strAPDU[4] * 256 + strAPDU[5];

                    for (int i = 0; i < nDataLen; i++)
                    {
                        pobjCAPDU.strData[i] = strAPDU[6 + i];
                    }

                    pobjCAPDU.byLe[0] = strAPDU[nDataLen + 6];
                    pobjCAPDU.byLe[1] = strAPDU[nDataLen + 7];
                    pobjCAPDU.byCase = CommandCaseEnum.CASE_4;
                    return pobjCAPDU;
                }
            }

            return null;
        }

        internal static ResponseAPDU UnpackResponseAPDU(byte[] strAPDU)
        {
            // A null input returns null, whereas UnpackCommandAPDU reads Length directly.
            if (strAPDU == null)
                return null;

            ResponseAPDU pobjRAPDU = new ResponseAPDU();

            // Rejects inputs without status bytes and data longer than the 2048-byte buffer.
            if (strAPDU.Length < 2 || strAPDU.Length - 2 > pobjRAPDU.strData.Length)
            {
                return null;
            }

            // A 5-byte reply gives byLr 3, with SW1 at index 3 and SW2 at index 4. An input of
            // exactly 2 bytes gives byLr 0, with status bytes only.
            pobjRAPDU.byLr = strAPDU.Length - 2;

            for (int i = 0; i < pobjRAPDU.byLr; i++)
            {
                pobjRAPDU.strData[i] = strAPDU[i];
            }

            pobjRAPDU.bySW1 = strAPDU[strAPDU.Length - 2];
            pobjRAPDU.bySW2 = strAPDU[strAPDU.Length - 1];

            return pobjRAPDU;
        }
    }
}
