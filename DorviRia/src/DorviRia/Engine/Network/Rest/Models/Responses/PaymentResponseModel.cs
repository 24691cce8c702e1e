/*
 * Result of a payment request, passed on through PaymentDataReceived. The COM interface exposes
 * only transaction id, response code, amount and PAN to late-bound clients. The error fields and
 * SignRequired stay on the class.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace DorviRia.Engine.Network.Rest.Models.Responses
{
    /// <summary>
    /// The fixed Guid gives the interface a stable COM identity, and IDispatch lets clients call
    /// its members by name.
    /// </summary>
    [Guid("C89817DE-33D0-A094-2167-08CE87B32CAE")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPaymentResponseModel
    {
        #region Properties

        string TransactionId { get; set; }
        int ResponseCode { get; set; }
        float Amount { get; set; }
        string Pan { get; set; }

        #endregion Properties

        #region Structs
        #endregion Structs

        #region Methods
        #endregion Methods

    }
    public class PaymentResponseModel : ErrorResponseModel, IPaymentResponseModel
    {
        #region Properties

        [JsonProperty(PropertyName = "trans_id")]
        public string TransactionId { get; set; }

        [JsonProperty(PropertyName = "response_code")]
        public int ResponseCode { get; set; }

        [JsonProperty(PropertyName = "amount")]
        public float Amount { get; set; }

        [JsonProperty(PropertyName = "pan")]
        public string Pan { get; set; }

        /// <summary>
        /// The true flag makes any reference to this member a compile error; it has no JSON
        /// mapping.
        /// </summary>
        [Obsolete("SingRequared is deprecated, please use SignRequired instead.", true)]
        internal bool SingRequared { get; set; }
        /// <summary>
        /// Internal, but Json.NET still fills it because of the JsonProperty attribute; it is not
        /// part of the COM interface.
        /// </summary>
        [JsonProperty(PropertyName = "sign_required")]
        internal bool SignRequired { get; set; }
        #endregion Properties

        #region Structs
        #endregion Structs

        #region Methods
        #endregion Methods
    }
}
