/*
 * Reply to the CVM check: inherited error fields plus "sign_required", which MakePayment uses to
 * choose between a signed and an unsigned chip payment.
 */
using Newtonsoft.Json;

namespace DorviRia.Engine.Network.Rest.Models.Responses
{
    internal class CheckCVMResponseModel : ErrorResponseModel
    {
        [System.Obsolete ("SingRequared is deprecated, please use SignRequired instead.", true)]
        internal bool SingRequared { get; set; }
        [JsonProperty(PropertyName = "sign_required")]
        internal bool SignRequired { get; set; }
    }
}
