// Stand-in for 32feet's InTheHand.Net.BluetoothAddress (NuGet does not serve 32feet): only the
// members BluetoothHelper calls.
using System;
using System.Globalization;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        internal ulong Value { get; }

        BluetoothAddress(ulong value)
        {
            Value = value;
        }

        /// <summary>
        /// Reads twelve hex digits, bare or split by ':' or '-'; other text throws FormatException.
        /// </summary>
        public static BluetoothAddress Parse(string text)
        {
            string digits = text.Replace(":", "").Replace("-", "");
            if (digits.Length != 12)
            {
                throw new FormatException("Not a Bluetooth address: " + text);
            }
            return new BluetoothAddress(ulong.Parse(digits, NumberStyles.AllowHexSpecifier));
        }

        public override string ToString()
        {
            string digits = Value.ToString("X12");
            return string.Join(":", digits.Substring(0, 2), digits.Substring(2, 2), digits.Substring(4, 2),
                digits.Substring(6, 2), digits.Substring(8, 2), digits.Substring(10, 2));
        }

        public override bool Equals(object obj)
        {
            return obj is BluetoothAddress other && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }
}
