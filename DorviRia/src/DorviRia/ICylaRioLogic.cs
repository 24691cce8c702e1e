using System;
using System.Runtime.InteropServices;

using EvnoVia.Engine.Models;
using EvnoVia.Engine.Enums;

using DorviRia.Engine.Enums;
using DorviRia.Engine.Network.Rest.Models.Responses;

using Nito.AsyncEx;


/// <summary>
/// Интерфейс логики работы SDK
/// </summary>
namespace DorviRia
{
    /// <summary>
    /// DorviRia description
    /// </summary>
    [Guid("694C1820-04B6-4918-928F-FD858B95C880")]
    public interface ICylaRioLogic
    {
        /// <summary>
        /// The SDK initialization (set language and environment mode)
        /// </summary>
        /// <param name="locale">Local language. <see cref="Language"/></param>
        /// <param name="testEnviroment">The enviroment flag. Use true value for testing and false for production</param>
        void Init(Language locale = Language.ru, bool testEnviroment = true, string applicationToken = null);

        /// <summary>
        /// Logins at Cylario Service
        /// </summary>
        /// <param name="login">Cylario Mobile account name</param>
        /// <param name="password">Cylario Mobile account password</param>
        /// <param name="savePassword">Indicates whether to save a password to local device storage</param>
        /// <returns>Login status of the operation</returns>
        LoginStatus Login(string login, string password, bool savePassword);

        /// <summary>
        /// Login by token from local storage
        /// </summary>
        /// <returns>Login status of the operation</returns>
        LoginStatus LoginWithToken();


        /// <summary>
        /// Returns the name of the legal entity that was specified on the Portal when creating the application
        /// </summary>
        string ClientName { get; }
        
        /// <summary>
        /// Return the login-name of the user with whom the operator is logged into the service
        /// </summary>
        string UserName { get; }

        /// <summary>
        /// Gets the minimum payment amount
        /// </summary>
        float MinPaymentAmount { get; }

        /// <summary>
        /// Gets the maximum payment amount
        /// </summary>
        float MaxPaymentAmount { get; }

        /// <summary>
        /// Returns an array of available BT devices
        /// </summary>
        BluetoothDeviceModel[] GetAvailableDevices();

        /// <summary>
        /// Performs a purchase operation with a credit card payment via a pin pad device
        /// </summary>
        /// <param name="reader">Available pinpad device <see cref="BluetoothDeviceModel"/></param>
        /// <param name="amount">Payment amount</param>
        /// <param name="describe">Description field for legal entity</param>
        /// <param name="email">E-mail address of the client. Required if phone is empty</param>
        /// <param name="phone">Phone number of the client. Required if email is empty</param>
        /// <returns>Purchase status</returns>
        PurchaseStatus Purchase(BluetoothDeviceModel reader, float amount, string describe, string email, string phone, object additionalFields=null);
        
        /// <summary>
        /// Continuing purchase with client signature
        /// </summary>
        /// <param name="sign">Client signature raw bytes array</param>
        void ContinuePurchaseWithSignature(byte[] sign);

        /// <summary>
        /// Returns payments whose dates fall between dateFrom and dateTo; Payment is the concrete
        /// type behind IPayment.
        /// </summary>
        Payment[] GetPayments(DateTime dateFrom, DateTime dateTo);
        
        /// <summary>
        /// A reversal operation of any legal entity transaction via Id
        /// </summary>
        /// <param name="id">Transaction id</param>
        EvnoVia.Engine.Enums.Status DoReversal(string id);

        /// <summary>
        /// Returns payment receipt(short bank receipt)
        /// </summary>
        /// <param name="id">Transaction id</param>
        /// <returns><see cref="ISlipResponseModel"/></returns>
        SlipResponseModel GetSlipCheque(string id);

        /// <summary>
        /// Cancels a purchase started by Purchase; member order here defines the COM vtable, so add
        /// new members only at the end.
        /// </summary>
        void CancelPurchase();
    }
}
