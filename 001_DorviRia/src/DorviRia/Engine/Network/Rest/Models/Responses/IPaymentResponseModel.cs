using System.Runtime.InteropServices;

namespace DorviRia.Engine.Network.Rest.Models.Responses
{
    /// <summary>
    /// Guid fixes the COM identity; keep member order stable for existing callers.
    /// </summary>
    [Guid("704C1825-14FC-1016-128F-FD858B95C980")]
    public interface IPaymentResponseModel
    {
        string TransactionId { get; set; }
        string Pan { get; set; }
        float Amount { get; set; }
        int ResponseCode { get; set; }
    }
}
