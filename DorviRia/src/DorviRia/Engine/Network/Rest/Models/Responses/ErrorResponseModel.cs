/*
 * Base for every response model here: "code" and "message" fill ErrorCode and ErrorDescription,
 * and the shown callers treat ErrorCode 0 as success.
 */
using Newtonsoft.Json;

namespace DorviRia.Engine.Network.Rest.Models.Responses
{
    public class ErrorResponseModel
    {
        #region Properties

        [JsonProperty(PropertyName = "code")]
        public int ErrorCode { get; set; }
        [JsonProperty(PropertyName = "message")]
        public string ErrorDescription { get; set; }

        #endregion Properties
    }
}
