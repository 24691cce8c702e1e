/*
 * Holds one tag-length-value node: tag, length, data bytes, a primitive flag and a child list that
 * the constructor creates empty, so it is never null.
 */
using System;
using System.Collections.Generic;

namespace EvnoVia.Engine.Devices.Sunyard.SDK
{
    class TLVMOD
    {
        internal Int32 Tag { get; set; }
        internal Int32 Len { get; set; }
        internal Byte[] Data { get; set; }
        internal Boolean IsPrimitive { get; set; }

        internal List<TLVMOD> TLVChildList { get; private set; }
        internal TLVMOD()
        {
            TLVChildList = new List<TLVMOD>();
        }
    }
}
