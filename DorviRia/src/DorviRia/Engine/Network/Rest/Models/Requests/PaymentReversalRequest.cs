/*
 * Body of the "reversal" call, carrying only the transaction id.
 */
using Newtonsoft.Json;

namespace DorviRia.Engine.Network.Rest.Models.Requests
{
    class PaymentReversalRequest
    {
        [JsonProperty(PropertyName = "trans_id")]
        internal string Id { get; set; }
    }
}
