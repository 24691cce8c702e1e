/*
 * Receipt lookup result: the cheque plus an error code and description, exposed under a fixed COM
 * GUID.
 */
using DorviRia.Engine.Models;
using System.Runtime.InteropServices;

namespace DorviRia.Engine.Network.Rest.Models.Responses
{
    [Guid("794C1821-04FB-1115-128F-FD858B95C980")]
    public interface ISlipResponseModel
    {
        SlipCheque Cheque { get; }
        int ErrorCode { get; }
        string ErrorDescription { get; }
    }
}
