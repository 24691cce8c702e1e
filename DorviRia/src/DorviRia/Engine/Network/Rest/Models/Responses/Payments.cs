/*
 * Payment history: Payments wraps the "transactions" array with the inherited error fields.
 * GetPayments returns it and raises it through PaymentsReceived. Each Payment maps one transaction
 * and is exposed to late-bound COM clients through IPayment.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DorviRia.Engine.Network.Rest.Models.Responses
{
    /// <summary>
    /// Fixed COM identity, with members called by name through IDispatch.
    /// </summary>
    [Guid("0661B255-0645-472D-B825-2A294EB528FA")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPayment
    {
        string Id { get; set; }
        float Amount { get; set; }
        DateTime Date { get; set; }
        string ApprovalNumber { get; set; }
        bool isReversaled { get; set; }
        string Pan { get; set; }
        string AdditionalFields { get; set; }
        bool CanBeReversaled { get; set; }
    }

    public class Payment: IPayment
    {
        [JsonProperty(PropertyName = "_id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "amount")]
        public float Amount { get; set; }
        /// <summary>
        /// Json.NET parses the "date" JSON value into a DateTime.
        /// </summary>
        [JsonProperty(PropertyName = "date")]
        public DateTime Date { get; set; }
        /// <summary>
        /// The true flag makes any use a compile error, and no JSON key maps to it.
        /// </summary>
        [Obsolete("ApprovelNumber is deprecated, please use ApprovalNumber instead.", true)]
        public string ApprovelNumber { get; set; }
        [JsonProperty(PropertyName = "approval_number")]
        public string ApprovalNumber { get; set; }
        /// <summary>
        /// isReversaled says the payment was already reversed, while CanBeReversaled comes from
        /// "can_reversal" in the server reply.
        /// </summary>
        [JsonProperty(PropertyName = "reversaled")]
        public bool isReversaled { get; set; }
        [JsonProperty(PropertyName = "pan")]
        public string Pan { get; set; }
        /// <summary>
        /// Arrives as a string, unlike the object of extra fields that Purchase takes.
        /// </summary>
        [JsonProperty(PropertyName = "payment_info")]
        public string AdditionalFields { get; set; }
        [JsonProperty(PropertyName = "can_reversal")]
        public bool CanBeReversaled { get; set; }
    }
    public class Payments: ErrorResponseModel
    {
        /// <summary>
        /// Stays null when the reply has no "transactions" key, for example in a bare error reply.
        /// </summary>
        [JsonProperty(PropertyName ="transactions")]
        public List<Payment> Items { get; set; }
    }
}
