/*
 * Bit flags for hex string output; Default combines uppercase, fixed length and no prefix.
 */
using System;

namespace EvnoVia.Engine.Helpers
{
    [Flags]
    internal enum HexFormattingParameters
    {
        LowerCase = 0x01,
        UpperCase = 0x02,

        RawLength = 0x04,
        FixedLength = 0x08,

        NoPrefix = 0x10,
        LeadingXPrefix = 0x20,

        Default = UpperCase | FixedLength | NoPrefix
    }
}
