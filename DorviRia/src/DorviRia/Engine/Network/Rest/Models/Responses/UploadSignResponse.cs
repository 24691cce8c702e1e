/*
 * Upload reply model: the server's "id" fills the internal Id, which Json.NET sets because of its
 * JsonProperty attribute, beside the inherited error fields.
 */
using Newtonsoft.Json;
using DorviRia.Engine.Models;

namespace DorviRia.Engine.Network.Rest.Models.Responses
{
    internal class UploadSignResponse : ErrorResponseModel
    {

        #region Properties

        [JsonProperty(PropertyName = "id")]
        internal string Id { get; set; }
        #endregion Properties

        #region Structs
        #endregion Structs

        #region Methods
        #endregion Methods
    }
}
