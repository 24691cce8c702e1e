using EvnoVia.Engine.Enums;
using DorviRia.Engine.Enums;
using DorviRia.Engine.Network.Rest.Models.Responses;
using System.Runtime.InteropServices;


namespace DorviRia
{
    /// <summary>
    /// Dispatch-only event interface for COM callers; each DispId is what clients bind to, so never
    /// renumber or reuse one.
    /// </summary>
    [Guid("47C976E0-C208-4745-AC42-41212D3C34F0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICylario_Events
    {
        /// <summary>
        /// Occurs when the connection status with the service
        /// </summary>
        /// <param name="status"><see cref="LoginStatus"/></param>
        [DispId(1)]
        void LoginResultReceived(LoginStatus status, int errorCode, string errorMessage);


        /// <summary>
        /// Occurs when the purchase status changes or the connection to a reader is lost
        /// </summary>
        /// <param name="status"><see cref="PurchaseStatus"/></param>
        [DispId(2)]
        void PurchaseStatusUpdated(PurchaseStatus status, int errorCode, string errorMessage);

        /// <summary>
        /// Status comes from EvnoVia.Engine.Enums, not from the DorviRia purchase or login enums.
        /// </summary>
        [DispId(3)]
        void ReversalResultReceived(Status status);

        /// <summary>
        /// Carries the concrete PaymentResponseModel, which implements IPaymentResponseModel.
        /// </summary>
        [DispId(4)]
        void PaymentDataReceived(PaymentResponseModel paymentInfo);
    }
}
