/*
 * Converts between byte arrays and hexadecimal text, and turns strings into hex through a chosen
 * text encoding, UTF-8 by default.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvnoVia.Engine.Devices.Sunyard.SDK
{
    class CodingHelper
    {
        internal static byte[] HexStrToByte(string hexStr)
        {
            Regex re = new Regex("^[0-9a-fA-F]+$", RegexOptions.Multiline);

            // Odd length or any non-hex character throws ArgumentException; an empty string also
            // throws, since the pattern needs at least one digit.
            if (((hexStr.Length & 1) == 1) || (!re.IsMatch(hexStr)))
            {
                throw new ArgumentException("参数格式无效，必须是形如“BABAC6”的16进制字符串，且长度为偶数！");
            }

            byte[] data = new byte[hexStr.Length / 2];

            for (int i = 0; i < (hexStr.Length / 2); i++)
            {
                // Each pair of characters becomes one byte, e.g. "BABAC6" gives 0xBA 0xBA 0xC6.
                data[i] = Byte.Parse(hexStr.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }

            return data;
        }

        internal static string ByteToHexStr(byte[] data, int startIndex, int count, string splitStr)
        {
            StringBuilder sb = new StringBuilder(count * 2);
            for (int i = 0; i < count; i++)
            {
                // splitStr follows every byte including the last, so {0x0A, 0xFF} with " " gives
                // "0A FF "; hex digits are uppercase.
                sb.Append(data[i + startIndex].ToString("X2") + splitStr);
            }

            return sb.ToString();
        }

        internal static string ByteToHexStr(byte[] data)
        {
            return ByteToHexStr(data, 0, data.Length, string.Empty);
        }

        internal static string StringToHex(string str, Encoding encoding)
        {
            return ByteToHexStr(encoding.GetBytes(str));
        }

        internal static string StringToHex(string str)
        {
            return StringToHex(str, Encoding.UTF8);
        }
    }
}
