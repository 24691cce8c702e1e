/*
 * Request body for the "checkcvm" call: the reader's serial number, two ICE data strings and the
 * reader type, each serialized by Newtonsoft.Json under the name given in its attribute.
 */
using Newtonsoft.Json;
using DorviRia.Engine.Enums;

namespace DorviRia.Engine.Network.Rest.Models.Requests
{
    class CheckCVMRequestModel
    {
        [JsonProperty(PropertyName = "device_serial")]
        public string SerialNumb { get; set; }

        [JsonProperty(PropertyName = "device_ice_data1")]
        public string ICEData1 { get; set; }

        [JsonProperty(PropertyName = "device_ice_data2")]
        public string ICEData2 { get; set; }

        [JsonProperty(PropertyName = "device_model_id")]
        public ReaderType ReaderType { get; set; }
    }
}
