using DorviRia.Engine.Enums;
using Newtonsoft.Json;

namespace EvnoVia.Engine.Network.Rest.Models.Requests
{
    /// <summary>
    /// Login by login and password, or by a token issued earlier (login and password null).
    /// </summary>
    class LoginRequest
    {
        [JsonProperty(PropertyName = "login")]
        internal string Login { get; set; }

        [JsonProperty(PropertyName = "password")]
        internal string Password { get; set; }

        [JsonProperty(PropertyName = "locale")]
        internal Language Locale { get; set; }

        [JsonProperty(PropertyName = "application_token")]
        internal string ApplicationToken { get; set; }

        [JsonProperty(PropertyName = "client_app_version")]
        internal string Version { get; set; }
    }
}
