/*
 * Holds payment limits as a Newtonsoft.Json model, and each property's JsonProperty attribute maps
 * it to a snake_case JSON key during serialization and deserialization.
 */
using Newtonsoft.Json;

namespace DorviRia.Engine.Models
{
    /// <summary>
    /// Holds the bounds only and enforces nothing itself.
    /// </summary>
    public class PaymentLimits
    {      
        [JsonProperty(PropertyName = "min_transaction_amount")]
        public decimal MinTransactionAmount { get; set; }
        [JsonProperty(PropertyName = "max_transaction_amount")]
        public decimal MaxTransactionAmount { get; set; }
        /// <summary>
        /// A whole count held as a long, unlike the decimal amount fields around it.
        /// </summary>
        [JsonProperty(PropertyName = "max_transactions_count")]
        public long MaxTransactionsCount { get; set; }
        [JsonProperty(PropertyName = "max_sum_per_day")]
        public decimal MaxSumPerDay { get; set; }
        [JsonProperty(PropertyName = "sum_fact")]
        public decimal SumFact { get; set; }
    }
}
