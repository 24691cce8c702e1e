/*
 * Holds the login reply, read through its JsonProperty names. As an ErrorResponseModel it also
 * carries the code and message, so a failed SendAsync request (code -1) arrives here too, with
 * AccessToken left null.
 */
using DorviRia.Engine.Models;
using DorviRia.Engine.Network.Rest.Models.Responses;
using Newtonsoft.Json;

namespace EvnoVia.Engine.Network.Rest.Models
{
    /// <summary>
    /// Answer to a login. An empty AccessToken means the login was refused.
    /// </summary>
    internal class LoginResponse : ErrorResponseModel
    {
        #region Properties

        [JsonProperty(PropertyName = "access_token")]
        internal string AccessToken { get; set; }

        [JsonProperty(PropertyName = "client_name")]
        internal string ClientName { get; set; }

        [JsonProperty(PropertyName = "user_name")]
        internal string UserName { get; set; }

        [JsonProperty(PropertyName = "limits")]
        internal PaymentLimits Limits { get; set; }

        #endregion Properties
    }
}
