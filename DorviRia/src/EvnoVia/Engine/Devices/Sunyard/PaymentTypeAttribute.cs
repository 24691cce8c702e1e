using System;

namespace EvnoVia.Engine.Devices.Sunyard
{
    /// <summary>
    /// Raw type code (first reply byte of EMV step 1) that a SunyardPaymentType member stands for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    class PaymentTypeAttribute : Attribute
    {
        internal PaymentTypeAttribute(byte p1)
        {
            P1 = p1;
        }

        internal byte P1 { get; }
    }
}
