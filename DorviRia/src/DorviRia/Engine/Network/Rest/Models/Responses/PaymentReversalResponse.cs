/*
 * Reversal reply: "trans_id" goes into the internal Id, beside the inherited error fields.
 * Json.NET fills these internal members through their JsonProperty attributes.
 */
using Newtonsoft.Json;

namespace DorviRia.Engine.Network.Rest.Models.Responses
{
    internal class PaymentReversalResponse : ErrorResponseModel
    {
        #region Properties

        [JsonProperty(PropertyName = "trans_id")]
        internal string Id { get; set; }

        [JsonProperty(PropertyName = "code")]
        internal int ResponseCode { get; set; }

        #endregion Properties
        #region Structs
        #endregion Structs

        #region Methods
        #endregion Methods
    }
}
