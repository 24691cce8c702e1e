using System.Text;
using System.Text.RegularExpressions;

namespace EvnoVia.Engine.Helpers
{
    internal static class StringUtils
    {
        static readonly Regex emailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        internal static bool IsEmail(string email)
        {
            return emailRegex.IsMatch(email);
        }

        /// <summary>
        /// Hex text of the bytes, one choice from each pair of the parameters: upper or lower
        /// case, two digits a byte or no leading zero, no prefix or a leading "0x".
        /// </summary>
        internal static string ToHexString(byte[] data, HexFormattingParameters parameters = HexFormattingParameters.Default)
        {
            string format = parameters.HasFlag(HexFormattingParameters.LowerCase) ? "x" : "X";
            if (parameters.HasFlag(HexFormattingParameters.FixedLength))
            {
                format += "2";
            }

            StringBuilder sb = new StringBuilder(parameters.HasFlag(HexFormattingParameters.LeadingXPrefix) ? "0x" : "");
            foreach (byte b in data)
            {
                sb.Append(b.ToString(format));
            }
            return sb.ToString();
        }
    }
}
