/*
 * Exposes the shared CylaRioLogic singleton to COM callers. Its properties and methods forward to
 * that instance, and asynchronous calls are blocked on through Result or Wait, so COM clients get
 * synchronous return values. Events from the singleton are re-raised through this object's own
 * events once Login or LoginWithToken attaches the forwarders. Every wrapper reads the same
 * Instance, so several wrappers share one login and purchase state.
 */
using System;
using System.Linq;
using DorviRia.Engine.Enums;
using EvnoVia.Engine.Models;
using DorviRia.Engine.Network.Rest.Models.Responses;
using System.Runtime.InteropServices;


namespace DorviRia
{
    /// <summary>
    /// COM-visible wrapper over the shared CylaRioLogic singleton; events are raised through
    /// ICylario_Events, so members there must keep matching the delegates below.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), ComSourceInterfaces(typeof(ICylario_Events)), Guid("9E5E5FB2-219D-4ae7-AB27-E4DBED8E123E") ]
    public class ComCylaRioLogic : ICylaRioLogic
    {
        /// <summary>
        /// Set when the object is constructed; every wrapper forwards to the same shared logic
        /// object.
        /// </summary>
        private DorviRia.CylaRioLogic standardLogic = DorviRia.CylaRioLogic.Instance;
        /// <summary>
        /// Keeps the forwarders from being attached twice, which would raise each COM event twice
        /// for every underlying event.
        /// </summary>
        private bool eventsInitialized = false;

        public event LoginUpdateHandler LoginResultReceived;
        public delegate void LoginUpdateHandler(DorviRia.Engine.Enums.LoginStatus status, int errorCode, String errorMessage);
        public event PaymentDataReceivedHandler PaymentDataReceived;
        public delegate void PaymentDataReceivedHandler(DorviRia.Engine.Network.Rest.Models.Responses.PaymentResponseModel paymentInfo);
        public event StatusUpdateHandler PurchaseStatusUpdated;
        public delegate void StatusUpdateHandler(DorviRia.Engine.Enums.PurchaseStatus status, int errorCode, String errorMessage);
        public event ReversalResultReceivedHandler ReversalResultReceived;
        public delegate void ReversalResultReceivedHandler(EvnoVia.Engine.Enums.Status status);

        public string ClientName { get { return standardLogic.ClientName; } }
        /// <summary>
        /// The decimal limits are narrowed to float, so values with more than about seven
        /// significant digits lose precision.
        /// </summary>
        public float MaxPaymentAmount { get { return (float)standardLogic.MaxPaymentAmount; } }
        public float MinPaymentAmount { get { return (float)standardLogic.MinPaymentAmount; } }
        public string UserName { get { return standardLogic.UserName; } }

        public void CancelPurchase() { standardLogic.CancelPurchase(); }

        public EvnoVia.Engine.Models.BluetoothDeviceModel[] GetAvailableDevices()
        {
            // Blocks the calling thread until the device scan task finishes; a faulted task
            // surfaces here as an AggregateException.
            return standardLogic.GetAvailableDevices().Result.ToArray();
        }

        public SlipResponseModel GetSlipCheque(string id)
        {
            return standardLogic.GetSlipCheque(id).Result;
        }

        public EvnoVia.Engine.Enums.Status DoReversal(string id)
        {
            return standardLogic.DoReversal(id).Result;
        }


        public DorviRia.Engine.Network.Rest.Models.Responses.Payment[] GetPayments(DateTime dateFrom, DateTime dateTo)
        {
            // Only the Items list of the response is returned, copied into an array.
            return standardLogic.GetPayments(dateFrom, dateTo).Result.Items.ToArray();
        }

      

        public void ContinuePurchaseWithSignature(byte[] sign)
        {
            // Blocks until the signature step completes and returns nothing, so COM callers learn
            // the outcome through PurchaseStatusUpdated.
            standardLogic.ContinuePurchaseWithSignature(sign).Wait();
        }

        private void COMPurchaseStatusUpdated(DorviRia.Engine.Enums.PurchaseStatus status, int errorCode, String errorMessage)
        {
            // The null check skips raising the event when no COM client has subscribed.
            if (PurchaseStatusUpdated != null)
                PurchaseStatusUpdated(status, errorCode, errorMessage);
        }

        private void COMLoginResultReceived(DorviRia.Engine.Enums.LoginStatus status, int errorCode, String errorMessage)
        {
            if (LoginResultReceived != null)
            {
                LoginResultReceived(status, errorCode, errorMessage);
            }
        }

        private void COMPaymentDataReceived(DorviRia.Engine.Network.Rest.Models.Responses.PaymentResponseModel paymentInfo)
        {
            if (PaymentDataReceived != null)
                PaymentDataReceived(paymentInfo);
        }

        private void COMReversalResultReceived(EvnoVia.Engine.Enums.Status status)
        {
            if (ReversalResultReceived != null)
                ReversalResultReceived(status);
        }

        /// <summary>
        /// Forwarders are attached on the first Login or LoginWithToken only, so events fired
        /// before that call never reach COM clients.
        /// </summary>
        private void InitializeEvents()
        {
            // Setting the flag first means a second Login call returns here without attaching
            // anything.
            if (!eventsInitialized)
            {
                eventsInitialized = true;
                standardLogic.PurchaseStatusUpdated += COMPurchaseStatusUpdated;
                standardLogic.LoginResultReceived += COMLoginResultReceived;
                standardLogic.ReversalResultReceived += COMReversalResultReceived;
                standardLogic.PaymentDataReceived += COMPaymentDataReceived;
            }
        }

        public LoginStatus Login(string login, string password, bool savePassword)
        {
            InitializeEvents();

            // Forwarders are attached before the call is blocked on, so a login result event
            // raised while it runs can reach subscribers.
            return standardLogic.Login(login, password, savePassword).Result;
        }

        public PurchaseStatus Purchase(BluetoothDeviceModel reader, float amount, String describe, String email, String phone, Object additionalFields = null)
        {
            // The float amount becomes decimal, rounded to about seven significant digits; for
            // example, (decimal)0.1f gives 0.1.
            return standardLogic.Purchase(reader, (decimal)amount, describe, email, phone, additionalFields).Result;
        }

        public ComCylaRioLogic()
        {

        }

        public LoginStatus LoginWithToken()
        {
            InitializeEvents();
            // Blocks the calling thread until the stored-token login finishes.
            return standardLogic.LoginWithToken().Result;
        }

        /// <summary>
        /// Callers that omit the arguments get Russian and the test environment.
        /// </summary>
        public void Init(Language locale = Language.ru, bool testEnviroment = true, String applicationToken = null)
        {
            // An empty token becomes null, so the shared logic sees a single "no token" value; ""
            // becomes null, while " " passes through unchanged.
            if (applicationToken != null)
                if (applicationToken.Length < 1) applicationToken = null;
            standardLogic.Init(locale, testEnviroment, applicationToken);
        }


    }
}
