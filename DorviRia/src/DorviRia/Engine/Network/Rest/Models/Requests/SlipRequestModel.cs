/*
 * Body of the "getSlipCheque" call, carrying only the transaction id.
 */
using Newtonsoft.Json;

namespace DorviRia.Engine.Network.Rest.Models.Requests
{
    class SlipRequestModel
    {
        [JsonProperty(PropertyName = "trans_id")]
        internal string Id { get; set; }
    }
}
