/*
 * Date range sent to the "payments" call; these internal properties are picked up by the
 * serializer because each carries a JsonProperty attribute.
 */
using Newtonsoft.Json;
using System;

namespace DorviRia.Engine.Network.Rest.Models.Requests
{
    class PaymentInfoRequestModel
    {
        [JsonProperty(PropertyName = "date_from")]
        internal DateTime DateFrom { get; set; }

        [JsonProperty(PropertyName = "date_to")]
        internal DateTime DateTo { get; set; }
    }
}
