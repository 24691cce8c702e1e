using System;
using System.Threading.Tasks;
using DorviRia;

using Cylario = DorviRia.Engine.Enums;
using EvnoViaModels = EvnoVia.Engine.Models;
using CylarioModels = DorviRia.Engine.Models;
using CylarioResponse = DorviRia.Engine.Network.Rest.Models.Responses;
using System.Runtime.InteropServices;

namespace DorviRiaWrapper
{
    /// <summary>
    /// Bluetooth device model
    /// </summary>
    [ComVisible(true)]
    [Guid("9d35f57b-3a93-40b8-a265-bf8331eacc13")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CylaRioDevice : ICylaRioDevice
    {
        private string id;
        private string name;

        /// <summary>
        /// Main constructor
        /// </summary>
        /// <param name="id">Device Id</param>
        /// <param name="name">Device name</param>
        public CylaRioDevice(string id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public string getId()
        {
            return this.id;
        }

        public string getName()
        {
            return this.name;
        }
    }

    /// <summary>
    /// Client info model
    /// </summary>
    [ComVisible(true)]
    [Guid("ad4eca41-75bc-4345-8e29-c0de0a85efae")]
    [ClassInterface(ClassInterfaceType.None)]
    public class ClientInfo : IClientInfo
    {
        private string userName;
        private string clientName;
        private float minPaymentAmount;
        private float maxPaymentAmount;

        /// <summary>
        /// Main constructor
        /// </summary>
        /// <param name="userName">Username (cashier username)</param>
        /// <param name="clientName">Client name (POS terminal name)</param>
        /// <param name="minPaymentAmount">Min payment amount</param>
        /// <param name="maxPaymentAmount">Max payment amount</param>
        public ClientInfo(string userName, string clientName, float minPaymentAmount, float maxPaymentAmount)
        {
            this.userName = userName;
            this.clientName = clientName;
            this.minPaymentAmount = minPaymentAmount;
            this.maxPaymentAmount = maxPaymentAmount;
        }

        public string getUserName()
        {
            return userName;
        }

        public string getClientName()
        {
            return clientName;
        }

        public float getMinPaymentAmount()
        {
            return minPaymentAmount;
        }

        public float getMaxPaymentAmount()
        {
            return maxPaymentAmount;
        }
    }

    /// <summary>
    /// Payment info model
    /// </summary>
    [ComVisible(true)]
    [Guid("8ddacf28-abae-48d3-b44a-10f8e0505dbd")]
    [ClassInterface(ClassInterfaceType.None)]
    public class PaymentInfo : IPaymentInfo
    {
        private float amount;
        private string pan;
        private int responseCode;
        private string transactionId;
        private string rrn;
        private string authCode;
        private string actionName;
        private string address;
        private string aid;
        private string applicationName;
        private string appVersion;
        private PurchaseAuthType authType;
        private string card;
        private string cardholder;
        private CardType cardType;
        private string clientName;
        private float commission;
        private string date;
        private string description;
        private string slipId;
        private string operatorName;
        private string terminal;

        public PaymentInfo(
            float amount,
            string pan,
            int responseCode,
            string transactionId,
            string rrn,
            string authCode,
            string actionName,
            string address,
            string aid,
            string applicationName,
            string appVersion,
            PurchaseAuthType authType,
            string card,
            string cardholder,
            CardType cardType,
            string clientName,
            float commission,
            string date,
            string description,
            string slipId,
            string operatorName,
            string terminal)
        {
            this.amount = amount;
            this.pan = pan;
            this.responseCode = responseCode;
            this.transactionId = transactionId;
            this.rrn = rrn;
            this.authCode = authCode;
            this.actionName = actionName;
            this.address = address;
            this.aid = aid;
            this.applicationName = applicationName;
            this.appVersion = appVersion;
            this.authType = authType;
            this.card = card;
            this.cardholder = cardholder;
            this.cardType = cardType;
            this.clientName = clientName;
            this.commission = commission;
            this.date = date;
            this.description = description;
            this.slipId = slipId;
            this.operatorName = operatorName;
            this.terminal = terminal;
        }

        public float getAmount()
        {
            return amount;
        }

        public string getPan()
        {
            return pan;
        }

        public int getResponseCode()
        {
            return responseCode;
        }

        public string getTransactionId()
        {
            return transactionId;
        }

        public string getRrn()
        {
            return rrn;
        }

        public string getAuthCode()
        {
            return authCode;
        }

        public string getActionName()
        {
            return actionName;
        }

        public string getAddress()
        {
            return address;
        }

        public string getAid()
        {
            return aid;
        }

        public string getApplicationName()
        {
            return applicationName;
        }

        public string getAppVersion()
        {
            return appVersion;
        }

        public PurchaseAuthType getAuthType()
        {
            return authType;
        }

        public string getCard()
        {
            return card;
        }

        public string getCardholder()
        {
            return cardholder;
        }

        public CardType getCardType()
        {
            return cardType;
        }

        public string getClientName()
        {
            return clientName;
        }

        public float getCommission()
        {
            return commission;
        }

        public string getDate()
        {
            return date;
        }

        public string getDescription()
        {
            return description;
        }

        public string getSlipId()
        {
            return slipId;
        }

        public string getOperatorName()
        {
            return operatorName;
        }

        public string getTerminal()
        {
            return terminal;
        }
    }

    /// <summary>
    /// Purchase events
    /// </summary>
    [ComVisible(true)]
    [Guid("477e9adc-cbdb-486e-9fad-f1df81342a2c")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPurchaseEvents
    {
        /// <summary>
        /// Purchase successful result event
        /// </summary>
        /// <param name="transactionId">Transaction ID</param>
        [DispId(201)]
        void onSuccess(string transactionId);

        /// <summary>
        /// Purchase error result event
        /// </summary>
        /// <param name="error">Error type</param>
        /// <param name="code">Error code</param>
        /// <param name="message">Error message</param>
        [DispId(202)]
        void onError(PurchaseErrorType error, int code, string message);

        /// <summary>
        /// Purchase requires signature event
        /// </summary>
        [DispId(203)]
        void onSignatureRequired();

        /// <summary>
        /// Bluetooth card reader is ready for insert card
        /// </summary>
        [DispId(204)]
        void onReaderReady();
    }

    /// <summary>
    /// Delegate for onSuccess event
    /// </summary>
    /// <param name="transactionId">Transaction ID</param>
    [ComVisible(false)]
    public delegate void PurchaseSuccessHandler(string transactionId);

    /// <summary>
    /// Delegate for onError event
    /// </summary>
    /// <param name="error">Error type</param>
    /// <param name="code">Error code</param>
    /// <param name="message">Error message</param>
    [ComVisible(false)]
    public delegate void PurchaseErrorHandler(PurchaseErrorType error, int code, string message);

    /// <summary>
    /// Delegate for onSignatureRequired event
    /// </summary>
    [ComVisible(false)]
    public delegate void PurchaseSignatureRequiredHandler();

    /// <summary>
    /// Delegate for onReaderReady event
    /// </summary>
    [ComVisible(false)]
    public delegate void PurchaseReaderReadyHandler();

    /// <summary>
    /// Purchase object model
    /// </summary>
    [ComVisible(true)]
    [Guid("74969541-2ecc-46a5-88b8-e4b03633b403")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IPurchaseEvents))]
    public class Purchase : IPurchase
    {
        protected bool started;
        protected CylaRioLogic cylario;
        protected EvnoViaModels.BluetoothDeviceModel device;
        protected float amount;
        protected string describe;
        protected string email;
        protected string phone;
        /// <summary>
        /// Delay before the SDK purchase call is made, in milliseconds.
        /// </summary>
        protected System.Timers.Timer callbackTimer = new System.Timers.Timer(300);
        /// <summary>
        /// The default of 30000 ms matches CylaRio.purchaseTimeout. It is replaced by createPurchase.
        /// </summary>
        protected System.Timers.Timer purchaseTimer = new System.Timers.Timer(30000);
        protected System.Timers.Timer cardInsertTimer = new System.Timers.Timer(70000);
        protected IPaymentInfo paymentInfo;

        public event PurchaseSuccessHandler onSuccess = delegate { };

        public event PurchaseErrorHandler onError = delegate { };

        public event PurchaseSignatureRequiredHandler onSignatureRequired = delegate { };

        public event PurchaseReaderReadyHandler onReaderReady = delegate { };

        /// <summary>
        /// Main constructor
        /// </summary>
        /// <param name="cylario">CylaRioLogic instance</param>
        /// <param name="device">Bluetooth card reader instance</param>
        /// <param name="amount">Purchase amount</param>
        /// <param name="describe">Purchase describe</param>
        /// <param name="email">Purchase sender email</param>
        /// <param name="phone">Purchase sender phone</param>
        public Purchase(CylaRioLogic cylario, EvnoViaModels.BluetoothDeviceModel device, float amount, string describe = "", string email = "", string phone = "")
        {
            this.cylario = cylario;
            this.device = device;
            this.amount = amount;
            this.describe = describe;
            this.email = email;
            this.phone = phone;

            // Registered in the constructor, before any caller can subscribe, so cleanup runs
            // ahead of the caller's own success and error handlers.
            onSuccess += new PurchaseSuccessHandler((transactionId) =>
            {
                disconnectCallback();
            });

            onError += new PurchaseErrorHandler((error, code, message) =>
            {
                disconnectCallback();
            });

            // Both timers fire once; each status handler restarts whichever timer covers the next
            // user step.
            purchaseTimer.AutoReset = false;
            cardInsertTimer.AutoReset = false;

            // Runs on a timer thread, so onError can be raised while another SDK callback is in
            // progress.
            purchaseTimer.Elapsed += delegate (System.Object source, System.Timers.ElapsedEventArgs e)
            {
                cylario.CancelPurchase();
                onError(PurchaseErrorType.Timeout, 0, "Purchase timeout");
            };
            cardInsertTimer.Elapsed += delegate (System.Object source, System.Timers.ElapsedEventArgs e)
            {
                cylario.CancelPurchase();
                onError(PurchaseErrorType.Timeout, 0, "Card insert timeout");
            };
        }

        /// <summary>
        /// Stops all three timers and detaches from the shared SDK events, so a late timer or SDK
        /// status cannot raise a second result after the first onSuccess or onError.
        /// </summary>
        protected void disconnectCallback()
        {
            callbackTimer.Stop();

            purchaseTimer.Stop();
            cardInsertTimer.Stop();

            cylario.PurchaseStatusUpdated -= purchaseStatusUpdatedHandler;
            cylario.PaymentDataReceived -= paymentDataReceived;
        }

        /// <summary>
        /// Takes milliseconds; Timer.Interval rejects zero or negative values with an exception.
        /// The same interval later bounds the wait for the slip cheque.
        /// </summary>
        public void setPurchaseTimeout(int timeout)
        {
            purchaseTimer.Interval = timeout;
        }

        /// <summary>
        /// Takes milliseconds and must be positive for the same reason. It limits the time between
        /// ReaderReady and the signature request.
        /// </summary>
        public void setCardInsertTimeout(int timeout)
        {
            cardInsertTimer.Interval = timeout;
        }

        public void startPurchase() {
            if (started)
            {
                throw new Exception("Purchase already started");
            }
            // Set before any timer starts, so a second call throws even if the first purchase has
            // already failed or finished; a Purchase object runs at most one purchase.
            started = true;

            // Subscribed only once the purchase starts, so a purchase that is created but never
            // started receives no status events meant for other purchases. disconnectCallback
            // removes them again.
            cylario.PurchaseStatusUpdated += purchaseStatusUpdatedHandler;
            cylario.PaymentDataReceived += paymentDataReceived;

            // Begin timer before call of Purchase method because bluetooth card reader
            // may be disconnected after failure device discovery
            purchaseTimer.Start();

            callbackTimer.AutoReset = false;
            // The SDK call is deferred onto a 300 ms one-shot timer, so startPurchase returns to
            // the COM caller at once and the SDK purchase and its status events run on a timer
            // thread.
            callbackTimer.Elapsed += delegate (System.Object source, System.Timers.ElapsedEventArgs e)
            {
                // A null device means createPurchase found no reader with the given ID; the
                // failure is reported as an onError event rather than thrown, so it arrives on the
                // same path as other purchase errors.
                if (device == null)
                {
                    onError(PurchaseErrorType.ReaderDisconnected, 0, "Reader not found");
                    return;
                }
                // The float amount is widened to decimal here, so any rounding already present in
                // the float carries into the SDK amount.
                cylario.Purchase(device, (decimal)amount, describe, email, phone);
            };
            callbackTimer.Start();
        }

        public void continuePurchaseWithSignature(byte[] signature)
        {
            cylario.ContinuePurchaseWithSignature(signature);
        }

        /// <summary>
        /// The error is raised here directly, not in response to an SDK status, so the caller
        /// always gets onError(Canceled) and cleanup happens even if the SDK reports nothing.
        /// </summary>
        public void cancelPurchase()
        {
            cylario.CancelPurchase();
            onError(PurchaseErrorType.Canceled, 0, "Purchase canceled");
        }

        public IPaymentInfo getPaymentInfo()
        {
            return paymentInfo;
        }

        /// <summary>
        /// Drives the timer state machine: purchaseTimer covers connecting, signing and the final
        /// callback, while cardInsertTimer covers only the wait for a card between ReaderReady and
        /// a signature or finish.
        /// </summary>
        protected void purchaseStatusUpdatedHandler(Cylario.PurchaseStatus status, int errorCode, string errorMessage)
        {
            switch (status)
            {
                // Status errors (reversal are required)
                case Cylario.PurchaseStatus.Error:
                case Cylario.PurchaseStatus.ReaderDisconnected:
                case Cylario.PurchaseStatus.ReaderConnectError:
                    Console.WriteLine("Purchase error. Status: {0}, code: {1}, message: {2}", status, errorCode, errorMessage);
                    ProcessStatusError(status, errorCode, errorMessage);
                    break;

                // Reader ready for scan card (begin card insert timer)
                case Cylario.PurchaseStatus.ReaderReady:
                    // Switching timers means the connect timeout can no longer fire once the
                    // reader is ready; only the card insert timeout applies from here on.
                    purchaseTimer.Stop();
                    cardInsertTimer.Start();
                    onReaderReady.Invoke();
                    break;

                // SDK requires signature (begin user action timeout timer)
                case Cylario.PurchaseStatus.SignatureRequired:
                    cardInsertTimer.Stop();
                    // Restarting with the current Interval gives the signature step the full
                    // purchase timeout.
                    purchaseTimer.Start();
                    onSignatureRequired.Invoke();
                    break;

                // Finish (retrieving payment data).
                // This event may not occur
                case Cylario.PurchaseStatus.Processing:
                    // Both timers are stopped first, so a running card-insert timer cannot cancel
                    // a purchase that has already finished.
                    cardInsertTimer.Stop();
                    purchaseTimer.Stop();

                    // Begin timeout for payment callback
                    purchaseTimer.Start();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// ReaderDisconnected maps to ReaderDisconnected and ReaderConnectError maps to
        /// ReaderConnectError. Any other status, including Error, becomes the
        /// generic Error; the SDK code and message are passed through unchanged.
        /// </summary>
        private void ProcessStatusError(Cylario.PurchaseStatus status, int errorCode, string errorMessage)
        {
            PurchaseErrorType error = PurchaseErrorType.Error;

            switch(status)
            {
                case Cylario.PurchaseStatus.ReaderDisconnected:
                    error = PurchaseErrorType.ReaderDisconnected;
                    break;
                case Cylario.PurchaseStatus.ReaderConnectError:
                    error = PurchaseErrorType.ReaderConnectError;
                    break;
                default:
                    error = PurchaseErrorType.Error;
                    break;
            }

            onError(error, errorCode, errorMessage);
        }

        /// <summary>
        /// Runs on the SDK callback thread and blocks it for up to one purchase timeout while the
        /// slip is fetched.
        /// </summary>
        private void paymentDataReceived(CylarioResponse.PaymentResponseModel payment)
        {
            // Stops the payment callback timeout before the blocking wait below, so the timer
            // cannot cancel a purchase that has already been paid.
            purchaseTimer.Stop();

            Task<CylarioResponse.SlipResponseModel> task = cylario.GetSlipCheque(payment.TransactionId);
            int timeout = (int)purchaseTimer.Interval;
            // With the default 30000 ms, a slip that is not ready within 30 s is treated as
            // failed, even though the payment itself succeeded. WaitAny does not throw for a
            // faulted task.
            Task.WaitAny(new Task[] { task }, timeout);

            // A failed slip request, faulted or answered without a cheque, counts as no slip too.
            if (task.Status != TaskStatus.RanToCompletion || task.Result.Cheque == null)
            {
                Console.WriteLine("Transaction #{0} get slip cheque {1}", payment.TransactionId, task.IsCompleted ? "error" : "timeout");
                // The payment was taken but has no slip to show, so it is reversed and reported as
                // a Reversal error rather than a success.
                cylario.DoReversal(payment.TransactionId);
                onError(PurchaseErrorType.Reversal, 0, task.IsCompleted ? "Get slip cheque error" : "Get slip cheque timeout");
            }
            else
            {
                CylarioModels.SlipCheque slip = task.Result.Cheque;

                // Any SDK auth type other than Sign or OfflinePin falls back to OfflinePin.
                PurchaseAuthType authType = PurchaseAuthType.OfflinePin;
                switch (slip.AuthType)
                {
                    case Cylario.AuthType.Sign:
                        authType = PurchaseAuthType.Sign;
                        break;
                    case Cylario.AuthType.OfflinePin:
                        authType = PurchaseAuthType.OfflinePin;
                        break;
                }

                // Any SDK card type other than Chip or Magnet falls back to Chip.
                CardType cardType = CardType.Chip;
                switch (slip.CardType)
                {
                    case Cylario.CardType.Chip:
                        cardType = CardType.Chip;
                        break;
                    case Cylario.CardType.Magnet:
                        cardType = CardType.Magnet;
                        break;
                }

                // The amount and PAN come from the payment response, and the remaining fields come
                // from the slip. slip.ApprovalNumber becomes the auth code and slip.Id becomes the
                // slip ID.
                paymentInfo = new PaymentInfo(
                    payment.Amount,
                    payment.Pan,
                    payment.ResponseCode,
                    payment.TransactionId,
                    slip.RRN,
                    slip.ApprovalNumber,
                    slip.ActionName,
                    slip.Address,
                    slip.Aid,
                    slip.ApplicationName,
                    slip.AppVersion,
                    authType,
                    slip.Card,
                    slip.Cardholder,
                    cardType,
                    slip.ClientName,
                    slip.Commission,
                    slip.Date,
                    slip.Description,
                    slip.Id,
                    slip.OperatorName,
                    slip.Terminal
                );

                // paymentInfo is assigned before onSuccess is raised, so a handler can read it
                // through getPaymentInfo. Only the transaction ID goes through the event itself.
                onSuccess(paymentInfo.getTransactionId());
            }
        }
    }

    /// <summary>
    /// Card type constants
    /// </summary>
    [ComVisible(true)]
    [Guid("cac405dd-88af-4f31-93fa-d94a6841c272")]
    public enum CardType
    {
        Chip,
        Magnet
    }

    /// <summary>
    /// Login status constants
    /// </summary>
    [ComVisible(true)]
    [Guid("8765dcb9-699e-4bce-bd09-4ff8501f5976")]
    public enum LoginStatus
    {
        Success,
        TokenNotFound,
        WrongData,
        Error
    }

    /// <summary>
    /// Purchase authentication type constants
    /// </summary>
    [ComVisible(true)]
    [Guid("1cb05bcb-d341-4586-8821-ac4d509fb073")]
    public enum PurchaseAuthType
    {
        OfflinePin,
        Sign
    }

    /// <summary>
    /// Purchase error type constants
    /// </summary>
    [ComVisible(true)]
    [Guid("8a2d2ec7-7626-43e8-a1c0-2ff27c418c49")]
    public enum PurchaseErrorType
    {
        Error,
        ReaderConnectError,
        ReaderDisconnected,
        Canceled,
        Timeout,
        Reversal
    }
    
    /// <summary>
    /// Bluetooth device model interface
    /// </summary>
    [ComVisible(true)]
    [Guid("730d0486-0646-4ea5-930f-5e914d2cb1b4")]
    public interface ICylaRioDevice
    {
        //
        // Methods
        //

        /// <summary>
        /// Get device Id
        /// </summary>
        /// <returns>Bluetooth device ID</returns>
        string getId();

        /// <summary>
        /// Get device name
        /// </summary>
        /// <returns>Bluetooth device name</returns>
        string getName();
    }

    /// <summary>
    /// Client info interface
    /// </summary>
    [ComVisible(true)]
    [Guid("43811786-5c85-4a01-8f42-033b4eb5a75c")]
    public interface IClientInfo
    {
        //
        // Methods
        //

        /// <summary>
        /// Get username (cashier username)
        /// </summary>
        /// <returns>Username</returns>
        string getUserName();

        /// <summary>
        /// Get client name (terminal name)
        /// </summary>
        /// <returns>Client name</returns>
        string getClientName();

        /// <summary>
        /// Get min payment amount
        /// </summary>
        /// <returns>Min payment amount</returns>
        float getMinPaymentAmount();

        /// <summary>
        /// Get max payment amount
        /// </summary>
        /// <returns>Max payment amount</returns>
        float getMaxPaymentAmount();
    }

    /// <summary>
    /// Payment info interface
    /// </summary>
    [ComVisible(true)]
    [Guid("f6d11eb0-65fd-4479-8b27-7ff213eaf0bb")]
    public interface IPaymentInfo
    {
        //
        // Methods
        //

        /// <summary>
        /// Get payment amount
        /// </summary>
        /// <returns>Payment amount</returns>
        float getAmount();

        /// <summary>
        /// Get card pan (card number)
        /// </summary>
        /// <returns>Card pan</returns>
        string getPan();

        /// <summary>
        /// Get response code
        /// </summary>
        /// <returns>Response code</returns>
        int getResponseCode();

        /// <summary>
        /// Get transaction Id
        /// </summary>
        /// <returns>Transaction Id</returns>
        string getTransactionId();

        /// <summary>
        /// Get RRN (Retrieval Reference Number)
        /// </summary>
        /// <returns>RRN</returns>
        string getRrn();

        /// <summary>
        /// Get auth code (approval number)
        /// </summary>
        /// <returns>Auth code</returns>
        string getAuthCode();

        /// <summary>
        /// Get action name
        /// </summary>
        /// <returns>Action name</returns>
        string getActionName();

        /// <summary>
        /// Get address
        /// </summary>
        /// <returns>Payment address</returns>
        string getAddress();

        /// <summary>
        /// Get aid
        /// </summary>
        /// <returns>Payment aid</returns>
        string getAid();

        /// <summary>
        /// Get application name
        /// </summary>
        /// <returns>Application name</returns>
        string getApplicationName();

        /// <summary>
        /// Get application version as text
        /// </summary>
        /// <returns>Application version as text</returns>
        string getAppVersion();

        /// <summary>
        /// Get purchase authentication type
        /// </summary>
        /// <returns>Purchase authentication type constants</returns>
        PurchaseAuthType getAuthType();

        /// <summary>
        /// Get card masked pan
        /// </summary>
        /// <returns>Card masked pan</returns>
        string getCard();

        /// <summary>
        /// Get card holder
        /// </summary>
        /// <returns>Card holder</returns>
        string getCardholder();

        /// <summary>
        /// Get card type
        /// </summary>
        /// <returns>Card type constants</returns>
        CardType getCardType();

        /// <summary>
        /// Get client name
        /// </summary>
        /// <returns>Client name</returns>
        string getClientName();

        /// <summary>
        /// Get commission
        /// </summary>
        /// <returns>Commission</returns>
        float getCommission();

        /// <summary>
        /// Get date
        /// </summary>
        /// <returns>Payment date</returns>
        string getDate();

        /// <summary>
        /// Get money description
        /// </summary>
        /// <returns>Money description</returns>
        string getDescription();

        /// <summary>
        /// Get slip ID
        /// </summary>
        /// <returns>Slip ID</returns>
        string getSlipId();

        /// <summary>
        /// Get operator name
        /// </summary>
        /// <returns>Operator name</returns>
        string getOperatorName();

        /// <summary>
        /// Get terminal
        /// </summary>
        /// <returns>Terminal</returns>
        string getTerminal();
    }

    /// <summary>
    /// Purchase interface
    /// </summary>
    [ComVisible(true)]
    [Guid("ef17eb02-0907-47a1-b28d-63ecdd1a1c16")]
    public interface IPurchase
    {
        //
        // Methods
        //
        
        /// <summary>
        /// Set purchase timeout
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        void setPurchaseTimeout(int timeout);

        /// <summary>
        /// Set card insert timeout
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        void setCardInsertTimeout(int timeout);

        /// <summary>
        /// Start purchase with card insertion
        /// </summary>
        void startPurchase();

        /// <summary>
        /// Update purchase status with signature required
        /// </summary>
        /// <param name="signature">Byte array with signature data</param>
        void continuePurchaseWithSignature(byte[] signature);

        /// <summary>
        /// Cancel purchase
        /// </summary>
        void cancelPurchase();

        /// <summary>
        /// Get payment info for successful purchase result
        /// </summary>
        /// <returns>Payment info</returns>
        IPaymentInfo getPaymentInfo();

        /// <summary>
        /// Purchase success call event
        /// </summary>
        event PurchaseSuccessHandler onSuccess;

        /// <summary>
        /// Purchase error call event
        /// </summary>
        event PurchaseErrorHandler onError;
        
        /// <summary>
        /// Purchase require signature event
        /// </summary>
        event PurchaseSignatureRequiredHandler onSignatureRequired;

        /// <summary>
        /// Bluetooth card reader ready for insert card event
        /// </summary>
        event PurchaseReaderReadyHandler onReaderReady;
    }

    /// <summary>
    /// CylaRio account interface
    /// </summary>
    [ComVisible(true)]
    [Guid("bad0bdc1-e770-4608-a89d-2021cfeadcea")]
    public interface ICylaRio
    {
        //
        // Methods
        //

        /// <summary>
        /// Set purchase timeout
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        void setPurchaseTimeout(int timeout);

        /// <summary>
        /// Set card insert timeout
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        void setCardInsertTimeout(int timeout);

        /// <summary>
        /// Login to CylaRio server. This action may be required after long inactivity
        /// </summary>
        /// <param name="login">Service login</param>
        /// <param name="password">Service password</param>
        /// <param name="testEnviroment">Use test enviroment</param>
        /// <returns>Login status</returns>
        LoginStatus login(string login, string password, bool testEnviroment);

        /// <summary>
        /// Get current client info
        /// </summary>
        /// <returns>Client object info</returns>
        IClientInfo getClientInfo();

        /// <summary>
        /// Get list of available bluetooth card reader devices
        /// </summary>
        /// <returns>Number of available devices or -1 if error or connection timeout</returns>
        int getAvailableDevices();

        /// <summary>
        /// Get available device by index (after call getAvailableDevices)
        /// </summary>
        /// <param name="index">Device index</param>
        /// <returns>Bluetooth device object</returns>
        ICylaRioDevice getAvailableDevice(int index);

        /// <summary>
        /// Create purchase object
        /// </summary>
        /// <param name="deviceId">Bluetooth device ID</param>
        /// <param name="amount">Purchase amount</param>
        /// <param name="describe">Purchase describe</param>
        /// <param name="email">Sender email</param>
        /// <param name="phone">Sender phone</param>
        /// <returns>Purchase object instance</returns>
        IPurchase createPurchase(string deviceId, float amount, string describe, string email, string phone);
    }

    /// <summary>
    /// CylaRio account object (Main object)
    /// </summary>
    [ComVisible(true)]
    [Guid("05deef41-503f-3968-83d1-047af775ad3b")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CylaRio : ICylaRio
    {
        protected CylaRioLogic cylario;
        protected EvnoViaModels.BluetoothDeviceModel[] availableDevices;
        protected int purchaseTimeout = 30000;
        protected int cardInsertTimeout = 70000;

        /// <summary>
        /// Main constructor
        /// </summary>
        public CylaRio()
        {
            // Every CylaRio object shares one CylaRioLogic instance, so login state and event
            // subscriptions are shared across all CylaRio and Purchase objects.
            cylario = CylaRioLogic.Instance;
        }

        public void setPurchaseTimeout(int timeout)
        {
            purchaseTimeout = timeout;
        }
        
        public void setCardInsertTimeout(int timeout)
        {
            cardInsertTimeout = timeout;
        }
        
        public LoginStatus login(string login, string password, bool testEnviroment)
        {
            // Initialization is repeated on every login, and the SDK language is always set to
            // Russian here.
            cylario.Init(Cylario.Language.ru, testEnviroment);
            Task<Cylario.LoginStatus> login_task = cylario.Login(login, password, false);
            // Blocks the COM caller until the server answers, with no timeout. A faulted task
            // throws out of login instead of returning Error.
            login_task.Wait();
            switch (login_task.Result)
            {
                case Cylario.LoginStatus.Success:
                    return LoginStatus.Success;
                case Cylario.LoginStatus.TokenNotFound:
                    return LoginStatus.TokenNotFound;
                // The SDK's WrongData status is shown to COM callers as WrongData. Every status
                // not listed here becomes Error.
                case Cylario.LoginStatus.WrongData:
                    return LoginStatus.WrongData;
                default:
                    return LoginStatus.Error;
            }
        }

        public IClientInfo getClientInfo()
        {
            return new ClientInfo(
                cylario.UserName,
                cylario.ClientName,
                (float)cylario.MinPaymentAmount,
                (float)cylario.MaxPaymentAmount
            );
        }

        /// <summary>
        /// Returns -1 on any failure, including a faulted task. In that case the array from a
        /// previous successful scan stays in place.
        /// </summary>
        public int getAvailableDevices()
        {
            try
            {
                Task<System.Collections.Generic.List<EvnoViaModels.BluetoothDeviceModel>> task = cylario.GetAvailableDevices();
                task.Wait();

                // The device list is cached here. getAvailableDevice(int) and createPurchase both
                // use this cache and never rescan once a list exists.
                availableDevices = task.Result.ToArray();
                return availableDevices.Length;
            }
            catch (Exception e)
            {
                Console.WriteLine("Get available devices error: {0}", e.Message);
            }

            return -1;
        }

        public ICylaRioDevice getAvailableDevice(int index)
        {
            if (availableDevices == null)
            {
                // If this scan fails, availableDevices stays null and the indexing below throws.
                // An index outside 0 to Length-1 throws IndexOutOfRangeException.
                getAvailableDevices();
            }

            EvnoViaModels.BluetoothDeviceModel pdevice = availableDevices[index];
            return new CylaRioDevice(pdevice.Id, pdevice.Name);
        }
        
        protected EvnoViaModels.BluetoothDeviceModel getAvailableDevice(string deviceId)
        {
            if (availableDevices == null)
            {
                getAvailableDevices();
            }

            // Checked a second time because the scan above may fail and leave the array null.
            if (availableDevices == null)
            {
                return null;
            }

            foreach (var device in availableDevices)
            {
                // IDs are compared exactly, using ordinal and case-sensitive rules.
                if (device.Id.Equals(deviceId))
                {
                    return device;
                }
            }

            return null;
        }

        public IPurchase createPurchase(string deviceId, float amount, string describe = "", string email = "", string phone = "")
        {
            // May be null if no cached or scanned reader has this ID. The Purchase only reports
            // that case once startPurchase runs.
            EvnoViaModels.BluetoothDeviceModel pdevice = getAvailableDevice(deviceId);

            Purchase purchase = new Purchase(cylario, pdevice, amount, describe, email, phone);
            // The timeouts are copied now, so later setter calls on CylaRio affect only purchases
            // created after them.
            purchase.setCardInsertTimeout(cardInsertTimeout);
            purchase.setPurchaseTimeout(purchaseTimeout);
            return purchase;
        }
    }
}
