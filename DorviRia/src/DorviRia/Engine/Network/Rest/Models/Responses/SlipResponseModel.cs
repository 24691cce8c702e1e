/*
 * Slip reply: "cheque" fills Cheque, with the inherited error fields. ClassInterfaceType.None
 * means COM clients reach it only through ISlipResponseModel, under the fixed Guid.
 */
using Newtonsoft.Json;
using DorviRia.Engine.Models;
using System;
using System.Runtime.InteropServices;

namespace DorviRia.Engine.Network.Rest.Models.Responses
{
    [Guid("1E5E2FB2-F29A-9BE7-AB28-E4DBED8E123E")]
    [ClassInterface(ClassInterfaceType.None)]
    public class SlipResponseModel : ErrorResponseModel, ISlipResponseModel
    {
        SlipCheque _cheque;
        [JsonProperty(PropertyName = "cheque")]
        public SlipCheque Cheque { get => _cheque; set => _cheque = value; }
    }
}
