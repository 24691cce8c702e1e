/*
 * Body of the "add_receipt" call: whether fiscal mode is on, the printer's serial number and the
 * transaction the receipt belongs to.
 */
using Newtonsoft.Json;

namespace DorviRia.Engine.Network.Rest.Models.Requests
{
    public class PushReceiptRequestModel
    {
        [JsonProperty(PropertyName = "fiscal_mode")]
        public bool FiscalMode { get; set; }

        [JsonProperty(PropertyName = "printer_sn")]
        public string PrinterSerialNumb { get; set; }

        [JsonProperty(PropertyName = "trans_id")]
        public string TransactionId { get; set; }
    }
}
