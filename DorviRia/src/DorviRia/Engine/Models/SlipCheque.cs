using Newtonsoft.Json;
using DorviRia.Engine.Enums;
using System;

namespace DorviRia.Engine.Models
{
    /// <summary>
    /// Receipt data deserialized from the server; property names map to the JSON keys given in each
    /// attribute.
    /// </summary>
    public class SlipCheque : ISlipCheque
    {
        /// <summary>
        /// Action name
        /// </summary>
        [JsonProperty(PropertyName = "actionName")]
        public string ActionName { get; set; }
        
        /// <summary>
        /// Client name
        /// </summary>
        [JsonProperty(PropertyName = "clientName")]
        public string ClientName { get; set; }
        
        /// <summary>
        /// Merchant address
        /// </summary>
        [JsonProperty(PropertyName = "address")]
        public string Address { get; set; }
        
        /// <summary>
        /// Operator name
        /// </summary>
        [JsonProperty(PropertyName = "operatorName")]
        public string OperatorName { get; set; }


        /// <summary>
        /// Transaction date
        /// </summary>
        [JsonProperty(PropertyName = "date")]
        public string Date { get; set; }

        /// <summary>
        /// Device id
        /// </summary>
        [JsonProperty(PropertyName = "terminal")]
        public string Terminal { get; set; }

        /// <summary>
        /// Transaction id
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Card
        /// </summary>
        [JsonProperty(PropertyName = "card")]
        public string Card { get; set; }

        /// <summary>
        /// Card type
        /// </summary>
        [JsonProperty(PropertyName = "cardType")]
        public CardType CardType { get; set; }

        /// <summary>
        /// Cardholder
        /// </summary>
        [JsonProperty(PropertyName = "cardholder")]
        public string Cardholder { get; set; }

        /// <summary>
        /// Transaction amount
        /// </summary>
        [JsonProperty(PropertyName = "amount")]
        public float Amount { get; set; }

        /// <summary>
        /// Merchent comission
        /// </summary>
        [JsonProperty(PropertyName = "commission")]
        public float Commission { get; set; }

        /// <summary>
        /// Description text
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Approval number
        /// </summary>
        [JsonProperty(PropertyName = "approvalNumber")]
        public string ApprovalNumber { get; set; } //ApprovalNumber

        /// <summary>
        /// RRN
        /// </summary>
        [JsonProperty(PropertyName = "rrn")]
        public string RRN { get; set; } // RRN

        /// <summary>
        /// AID
        /// </summary>
        [JsonProperty(PropertyName = "aid")]
        public string Aid { get; set; }

        /// <summary>
        /// Application name
        /// </summary>
        [JsonProperty(PropertyName = "applicationName")]
        public string ApplicationName { get; set; } //ApplicationName

        /// <summary>
        /// Application version for emv
        /// </summary>
        [JsonProperty(PropertyName = "appVersion")]
        public string AppVersion { get; set; } //AppVersion

        /// <summary>
        /// Authentification method
        /// </summary>
        [JsonProperty(PropertyName = "authType")]
        public AuthType AuthType { get; set; } // Авторизация по подписи/PIN
    }
}
