/*
 * Purchase progress and outcome values returned by Purchase and raised through
 * PurchaseStatusUpdated.
 */
using System;

namespace DorviRia.Engine.Enums
{
    /// <summary>
    /// Statuses of the purchase methods
    /// </summary>
    public enum PurchaseStatus
    {
        Success = 0,
        ConnectingReader = 1,
        Error = 2,
        ReaderReady = 3,
        Processing = 4,
        ReaderDisconnected = 5,
        /// <summary>
        /// The true argument makes any reference a compile error, so callers must use
        /// SignatureRequired (7).
        /// </summary>
        [Obsolete("SignatureRequared is deprecated, please use SignatureRequired instead.", true)]
        SignatureRequared =  6,
        SignatureRequired = 7,
        ReaderConnectError = 8
    }
}
