/*
 * Request body posted to "purchase", filled in one place by CylaRioApiManager.PaymentPurchase and
 * kept there as CurrentPayment. Newtonsoft.Json picks up these internal properties because each is
 * marked with JsonProperty, which also sets the name it is sent under.
 */
using Newtonsoft.Json;
using DorviRia.Engine.Enums;

namespace DorviRia.Engine.Network.Rest.Models.Requests
{
    class PaymentRequestModel
    {
        [JsonProperty(PropertyName = "device_serial")]
        internal string ReaderSerialNumb { get; set; }

        [JsonProperty(PropertyName = "device_ice_data1")]
        internal string ICEData1 { get; set; }

        [JsonProperty(PropertyName = "device_ice_data2")]
        internal string ICEData2 { get; set; }

        [JsonProperty(PropertyName = "payment_amount")]
        internal decimal Amount { get; set; }

        [JsonProperty(PropertyName = "payment_description")]
        internal string Description { get; set; }

        [JsonProperty(PropertyName = "payment_lat")]
        internal double Lattitude { get; set; }

        [JsonProperty(PropertyName = "payment_lng")]
        internal double Longitude { get; set; }

        [JsonProperty(PropertyName = "customer_email")]
        internal string Email { get; set; }

        [JsonProperty(PropertyName = "customer_phone")]
        internal string Phone { get; set; }

        /// <summary>
        /// Holds the id returned by the signature upload, not the signature bytes, and stays null
        /// when no signature was uploaded or the upload returned an empty id.
        /// </summary>
        [JsonProperty(PropertyName = "customer_sign")]
        internal string Sign { get; set; }

        [JsonProperty(PropertyName = "device_model_id")]
        internal ReaderType ReaderType { get; set; }

        [JsonProperty(PropertyName = "client_os")]
        internal string OsVersion { get; set; }

        [JsonProperty(PropertyName = "client_app_version")]
        internal string AppVersion { get; set; }

        /// <summary>
        /// Typed as object so whatever shape the caller passes is serialized under payment_info
        /// without this class knowing its fields.
        /// </summary>
        [JsonProperty(PropertyName = "payment_info")]
        internal object AdditionalFields { get; set; }

        [JsonProperty(PropertyName = "client_device_name")]
        internal object DeviceName { get; set; }
    }
}
