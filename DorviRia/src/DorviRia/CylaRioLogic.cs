/*
 * Runs a card payment session on top of the CylaRioApiManager singleton and a SunyardReader, and
 * reports progress through the public events. Login and LoginWithToken first call Init, which sets
 * the API base address and token. Purchase checks its input, resets the per-purchase fields and
 * stores a new CurrentPayment on the API manager. It then wires reader events and awaits a
 * TaskCompletionSource that UpdateFinalizedPurchaseStatus completes on the first terminal status.
 * Reader events feed stripe or chip data into MakePayment. When a signature is needed, the caller
 * follows up with ContinuePurchaseWithSignature, which reuses the stored per-purchase state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Compatibility;
using System.Net.Http;
using EvnoVia.Engine.Network;
using DorviRia.Engine.Enums;
using EvnoVia.Engine.Devices.Sunyard;
using EvnoVia.Engine.Enums;
using EvnoVia.Engine.Models;
using EvnoVia.Engine.Network.Rest.Models;
using InTheHand.Net.Sockets;
using EvnoVia.Engine.Helpers;
using DorviRia.Engine.Network.Rest.Models.Requests;
using DorviRia.Engine.Network.Rest.Models.Responses;

namespace DorviRia
{
    public class CylaRioLogic
    {
        #region Public Events

        /// <summary>
        /// Arguments are status, error code and description; success always sends 0 and an empty
        /// string.
        /// </summary>
        public event Action<LoginStatus, int, string> LoginResultReceived;
        /// <summary>
        /// Arguments are status, error code and message. During Purchase,
        /// UpdateFinalizedPurchaseStatus is also subscribed here to catch the terminal status.
        /// </summary>
        public event Action<PurchaseStatus, int, string> PurchaseStatusUpdated;
        /// <summary>
        /// Raised only after a Success status, carrying the server's payment response.
        /// </summary>
        public event Action<PaymentResponseModel> PaymentDataReceived;
        public event Action<Status> ReversalResultReceived;
        public event Action<BluetoothDeviceModel> AvailableDevicesReceived;
        public event Action<Status> DeviceConnectionResultReceived;
        public event Action DeviceConnectionStarted;
        public event Action<Payments> PaymentsReceived;

        #endregion Public Events

        /// <summary>
        /// Recreated by each Purchase call and completed with TrySetResult, so only the first
        /// terminal status counts and later ones are ignored.
        /// </summary>
        private TaskCompletionSource<PurchaseStatus> FinalizedPurchase = null;

        #region Private Properties

        /// <summary>
        /// Public field read by Login and LoginWithToken; Init overwrites it with its own argument.
        /// </summary>
        public Language locale = Language.ru;

        private string _applicationToken;
        private SunyardReader _reader;

        /// <summary>
        /// Per-purchase state, cleared at the start of Purchase. ReaderSN comes from ReaderReady,
        /// the ICE data and card from reader events, and Signature from
        /// ContinuePurchaseWithSignature.
        /// </summary>
        private string ReaderSN;
        private string ICEData1;
        private string ICEData2;
        private string card;
        private byte[] Signature;
        private object additionalFields;
        /// <summary>
        /// Set to true only by Init, and never set back to false in this class, so once the stage
        /// URL is chosen later logins keep it.
        /// </summary>
        private bool isOnStage;

        /// <summary>
        /// Caches the CheckCVM result for the current purchase, so the MakePayment call that
        /// follows a signature does not query again; Purchase resets it.
        /// </summary>
        CheckCVMResponseModel signRequeredModel;

        /// <summary>
        /// Stored by Login only when savePassword is true, and always by LoginWithToken; Init
        /// copies it into the API manager's token.
        /// </summary>
        private string AuthToken;

        /// <summary>
        /// The environment variable wins; the literal is used only when it is unset.
        /// </summary>
        private string testApiUrl = Environment.GetEnvironmentVariable("DORVIRIA_STAGE_URL") ?? "https://stage-api-mobile.example/";

        #endregion Private Properties

        #region Public Properties

        /// <summary>
        /// These read the API manager's CurrentUser on every access, so they reflect whatever user
        /// it currently holds.
        /// </summary>
        public string ClientName { get => CylaRioApiManager.Instance.CurrentUser.ClientName; }
        public string UserName { get => CylaRioApiManager.Instance.CurrentUser.UserName; }

        public decimal MaxPaymentAmount { get => CylaRioApiManager.Instance.CurrentUser.Limits.MaxTransactionAmount; }
        public decimal MinPaymentAmount { get => CylaRioApiManager.Instance.CurrentUser.Limits.MinTransactionAmount; }
        public long MaxPaymentsPerDayCount { get => CylaRioApiManager.Instance.CurrentUser.Limits.MaxTransactionsCount; }
        public decimal MaxPaymentsPerDaySum { get => CylaRioApiManager.Instance.CurrentUser.Limits.MaxSumPerDay; }
        public decimal CurrentPaymentSum { get => CylaRioApiManager.Instance.CurrentUser.Limits.SumFact; }

        /// <summary>
        /// Filled with the reader's extra info on the stripe path; also settable by callers.
        /// </summary>
        public string AdditionalPaymentInfo { get; set; }

        #endregion Public Properties

        #region Singleton

        private static readonly object _syncRoot = new object();
        private static CylaRioLogic _instance;
        /// <summary>
        /// Double-checked locking: the outer null check skips the lock once the instance exists,
        /// and the inner check stops two racing threads from both constructing one.
        /// </summary>
        public static CylaRioLogic Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new CylaRioLogic();
                        }
                    }
                }
                return _instance;
            }
        }

        #endregion Singleton

        #region Public Methods

        /// <summary>
        /// Init runs first so the base address, token and _applicationToken are in place before the
        /// request. Success is decided only by a non-empty AccessToken, not by the error code.
        /// </summary>
        public async Task<LoginStatus> Login(string login, string password, bool savePassword)
        {
            Init(locale, isOnStage, _applicationToken);
            CylaRioApiManager.Instance.locale = locale.ToString();
            var data = await CylaRioApiManager.Instance.Login(login, password, locale, _applicationToken);
            if (!String.IsNullOrEmpty(data.AccessToken))
            {
                LoginResultReceived?.Invoke(LoginStatus.Success, 0, "");
                if (savePassword)
                {
                    AuthToken = data.AccessToken;
                }
                return LoginStatus.Success;
            }
            else
            {
                LoginResultReceived?.Invoke(LoginStatus.Error, data.ErrorCode, data.ErrorDescription);
                return LoginStatus.Error;
            }
        }

        /// <summary>
        /// Sends null credentials. Init has just replaced _applicationToken with AuthToken when one
        /// was saved. Example: Login(..., true) stores token "t", so this call sends "t". The new
        /// token is always stored, whatever savePassword was before.
        /// </summary>
        public async Task<LoginStatus> LoginWithToken()
        {
            Init(locale, isOnStage, _applicationToken);
            var data = await CylaRioApiManager.Instance.Login(null, null, locale, _applicationToken);
            if (!String.IsNullOrEmpty(data.AccessToken))
            {
                LoginResultReceived?.Invoke(LoginStatus.Success, 0, "");
                AuthToken = data.AccessToken;
                return LoginStatus.Success;
            }
            else
            {
                LoginResultReceived?.Invoke(LoginStatus.Error, data.ErrorCode, data.ErrorDescription);
                return LoginStatus.Error;
            }
        }

        /// <summary>
        /// When testEnviroment is false, BaseAddress is left as it was. A non-null AuthToken
        /// replaces the applicationToken argument: Init(ru, false, "app") after a saved token "t"
        /// leaves _applicationToken as "t". An exception from the token step is ignored, and the
        /// locale and token are still stored.
        /// </summary>
        public void Init(Language locale = Language.ru, bool testEnviroment = true, string applicationToken = null)
        {
            if (testEnviroment)
            {
                CylaRioApiManager.Instance.BaseAddress = testApiUrl;
                isOnStage = true;
            }
            try
            {
                CylaRioApiManager.Instance.token = AuthToken;
                if (CylaRioApiManager.Instance.token != null)
                {
                    applicationToken = CylaRioApiManager.Instance.token;
                }
            }
            catch
            { }
            this.locale = locale;
            _applicationToken = applicationToken;
        }

        public void GetUserInfo()
        {
        }

        public async Task GetGiftCardInfo()
        {
        }

        /// <summary>
        /// Only disconnects the reader created by the last Purchase; it does nothing if Purchase
        /// never created one.
        /// </summary>
        public void CancelPurchase()
        {
            _reader?.Disconnect();
        }

        /// <summary>
        /// Shared source of localized messages; each new reader gets its own ResourceLoader
        /// instance.
        /// </summary>
        static ResourceLoader resLoader = new ResourceLoader();
        /// <summary>
        /// Validates input, resets per-purchase state, connects the reader, then waits for the
        /// first terminal status. The chip or stripe payment itself is started from reader events.
        /// </summary>
        public async Task<PurchaseStatus> Purchase(BluetoothDeviceModel reader, decimal amount, string describe, string email, string phone, object additionalFields = null)
        {
            ulong phoneS;
            // TryParse takes a leading "+" but rejects spaces and separators, so "+79001234567"
            // passes and "900-123-4567" fails. Ten or more characters are required.
            bool isPhone = ulong.TryParse(phone, out phoneS);
            if (reader == null)
            {
                PurchaseStatusUpdated?.Invoke(PurchaseStatus.Error, 0, resLoader.GetString("strChooseReader"));
                return PurchaseStatus.Error;
            }

            // The bounds are inclusive. With a maximum of 100000, an amount of 100000 passes and
            // 100000.01 fails, and the error message has the limit appended.
            if (amount > MaxPaymentAmount)
            {
                PurchaseStatusUpdated?.Invoke(PurchaseStatus.Error, 0, resLoader.GetString("strSumMustBeNotMore") + MaxPaymentAmount);
                return PurchaseStatus.Error;
            }
            if (amount < MinPaymentAmount)
            {
                PurchaseStatusUpdated?.Invoke(PurchaseStatus.Error, 0, resLoader.GetString("strSumMustBeNotLess") + MinPaymentAmount);
                return PurchaseStatus.Error;
            }
            // Phone is optional: null or empty skips both checks. The length is tested before the
            // parse result, so short numbers get the same message.
            if (!String.IsNullOrEmpty(phone))
            {
                if (phone.Length < 10)
                {
                    PurchaseStatusUpdated?.Invoke(PurchaseStatus.Error, 0, resLoader.GetString("strUncorrectPhone"));
                    return PurchaseStatus.Error;
                }
                else if (!isPhone)
                {
                    PurchaseStatusUpdated?.Invoke(PurchaseStatus.Error, 0, resLoader.GetString("strUncorrectPhone"));
                    return PurchaseStatus.Error;
                }
            }
            // Email is optional too; it is only validated when given.
            if (!String.IsNullOrEmpty(email))
            {
                if (!StringUtils.IsEmail(email))
                {
                    PurchaseStatusUpdated?.Invoke(PurchaseStatus.Error, 0, resLoader.GetString("strUncorrectMail"));
                    return PurchaseStatus.Error;
                }
            }
            // Must run before any reader event. A card left over from a previous purchase would
            // send MakePayment down the stripe branch.
            ReaderSN = null;
            ICEData1 = null;
            ICEData2 = null;
            Signature = null;
            signRequeredModel = null;
            card = null;
            this.additionalFields = additionalFields;
            GeoLocationHelper.GetLocation();
            // ICEData1 and ICEData2 are null at this point. ContinuePurchaseWithSignature later
            // reads amount, email, phone and description back from this object.
            CylaRioApiManager.Instance.CurrentPayment = new PaymentRequestModel()
            {
                Amount = amount,
                Description = describe,
                Email = email,
                ICEData1 = ICEData1,
                ICEData2 = ICEData2,
                Phone = phone,
                ReaderSerialNumb = reader.Id,
                Sign = ""
            };

            // ConnectingReader is not terminal, and the completion handler is not subscribed yet
            // in any case.
            PurchaseStatusUpdated?.Invoke(PurchaseStatus.ConnectingReader, 0, "");
            // A new reader is created for each purchase, so all handlers below attach to this
            // instance only.
            _reader = new SunyardReader(new ResourceLoader());
            // This handler and the one added below both run for the same error, in subscription
            // order. ReaderConnectError is raised first, so that is the status Purchase returns.
            _reader.ErrorOccured += (error) =>
            {
                _reader.Disconnect();
                PurchaseStatusUpdated?.Invoke(PurchaseStatus.ReaderConnectError, 0, error);
            };
            // The serial is kept for every later MakePayment call, and the transaction amount
            // comes from CurrentPayment.
            _reader.ReaderReady += (serial) =>
            {
                ReaderSN = serial;
                PurchaseStatusUpdated?.Invoke(PurchaseStatus.ReaderReady, 0, "");
                _reader.StartTransaction(CylaRioApiManager.Instance.CurrentPayment.Amount);
            };
            // Stripe path: MakePayment asks for a signature first because card is set.
            _reader.MagneticDataReceived += async (cardValue, addInfo) =>
            {
                this.AdditionalPaymentInfo = addInfo;
                _reader.Disconnect();
                card = cardValue;
                PurchaseStatusUpdated?.Invoke(PurchaseStatus.Processing, 0, "");
                await MakePayment(ReaderSN, CylaRioApiManager.Instance.CurrentPayment.Amount, email, phone, describe, additionalFields, ICEData1);
            };
            // Only stored; the chip payment starts when ICEData2 arrives.
            _reader.ICEData1Received += (icedata1) =>
            {
                ICEData1 = icedata1;
            };
            // ICEData1 must have arrived before this event. If it is still null, MakePayment falls
            // through to the generic error.
            _reader.ICEData2Received += async (icedata2) =>
            {
                _reader.Disconnect();
                ICEData2 = icedata2;
                await MakePayment(ReaderSN, CylaRioApiManager.Instance.CurrentPayment.Amount, email, phone, describe, additionalFields, ICEData1, ICEData2);
            };
            _reader.ErrorOccured += (error) =>
            {
                PurchaseStatusUpdated?.Invoke(PurchaseStatus.Error, 0, error);
            };
            // Created and subscribed before Connect, so statuses raised while connecting still
            // complete the task.
            FinalizedPurchase = new TaskCompletionSource<PurchaseStatus>();
            PurchaseStatusUpdated += UpdateFinalizedPurchaseStatus;
            try
            {
                // A thrown connection error is reported as ReaderConnectError, and Purchase
                // returns Error at once instead of awaiting the task.
                await _reader.Connect(reader);
            }
            catch (Exception e)
            {
                if (PurchaseStatusUpdated != null)
                {
                    PurchaseStatusUpdated(PurchaseStatus.ReaderConnectError, 0, resLoader.GetString("strErrorConnectFailed") + ":" + e.ToString());
                    PurchaseStatusUpdated -= UpdateFinalizedPurchaseStatus;
                    return PurchaseStatus.Error;
                }
            }
            // Returns the first terminal status. After SignatureRequired, the rest of the flow
            // runs through ContinuePurchaseWithSignature, whose result does not reach this task
            // because the handler is removed below.
            var res = await FinalizedPurchase.Task;
            PurchaseStatusUpdated -= UpdateFinalizedPurchaseStatus;
            return res;
        }

        /// <summary>
        /// Error, ReaderConnectError, ReaderDisconnected, SignatureRequired and Success are
        /// terminal; ConnectingReader, ReaderReady and Processing are ignored.
        /// </summary>
        private void UpdateFinalizedPurchaseStatus(PurchaseStatus status, int errorCode, string errorMessage)
        {
            if (status.Equals(PurchaseStatus.Error) ||
                status.Equals(PurchaseStatus.ReaderConnectError) ||
                status.Equals(PurchaseStatus.ReaderDisconnected) ||
                status.Equals(PurchaseStatus.SignatureRequired) ||
                status.Equals(PurchaseStatus.Success))
            {
                FinalizedPurchase.TrySetResult(status);
            }
        }

        public async Task<bool> PushReceipt(bool fiscalMode, string transactionId, string printerSerialNumb)
        {
            return await CylaRioApiManager.Instance.PushReceipt(fiscalMode, transactionId, printerSerialNumb);
        }

        /// <summary>
        /// The same object is raised through PaymentsReceived and returned.
        /// </summary>
        public async Task<Payments> GetPayments(DateTime dateFrom, DateTime dateTo)
        {
            var data = await CylaRioApiManager.Instance.GetPayments(dateFrom, dateTo);
            if (PaymentsReceived != null)
                PaymentsReceived(data);
            return data;
        }

        public async Task<SlipResponseModel> GetSlipCheque(string paymentId)
        {
            return await CylaRioApiManager.Instance.GetSlipCheque(paymentId);
        }

        /// <summary>
        /// Maps the API manager's bool result to Status and raises it before returning.
        /// </summary>
        public async Task<Status> DoReversal(string paymentId)
        {
            var data = await CylaRioApiManager.Instance.PaymentReversal(paymentId);
            if (data)
            {
                ReversalResultReceived?.Invoke(Status.Success);
                return Status.Success;
            }
            else
            {
                ReversalResultReceived?.Invoke(Status.Error);
                return Status.Error;
            }
        }

        public async Task<List<BluetoothDeviceModel>> GetAvailableDevices()
        {
            return await EvnoVia.Engine.Devices.Sunyard.SDK.BluetoothHelper.GetDeviceList();
        }

        /// <summary>
        /// A null signature reports Error and leaves the state unchanged, so the call can be
        /// retried. Reader serial, ICE data and extra fields come from the last Purchase; the rest
        /// comes from CurrentPayment. The cached CVM result skips a second check.
        /// </summary>
        public async Task<PurchaseStatus> ContinuePurchaseWithSignature(byte[] signature)
        {
            if (signature == null)
            {
                PurchaseStatusUpdated?.Invoke(PurchaseStatus.Error, 0, resLoader.GetString("strYouMustSign"));
                return PurchaseStatus.Error;
            }
            Signature = signature;

            return await MakePayment(ReaderSN, CylaRioApiManager.Instance.CurrentPayment.Amount, CylaRioApiManager.Instance.CurrentPayment.Email, CylaRioApiManager.Instance.CurrentPayment.Phone,
                            CylaRioApiManager.Instance.CurrentPayment.Description, additionalFields, ICEData1, ICEData2);
        }

        #endregion Public Methods

        /// <summary>
        /// Branches are checked in order: stripe without a signature, stripe with a signature, chip
        /// through the CVM check, then a generic error. Stripe success needs both ResponseCode and
        /// ErrorCode to be 0, while chip success checks only ErrorCode. With ErrorCode 5,
        /// ResponseCode 51 and the text "Declined", the stripe message is "Declined (код: 5)" and
        /// the chip message is "Declined (код: 51)".
        /// </summary>
        private async Task<PurchaseStatus> MakePayment(string readerSn, decimal amount, string email, string phone, string description, object additionalFields, string iceData1 = null, string iceData2 = null)
        {
            // Processing is not terminal, so it does not end the awaited Purchase.
            PurchaseStatusUpdated?.Invoke(PurchaseStatus.Processing, 0, "");
            if (card != null && Signature == null)
            {
                PurchaseStatusUpdated?.Invoke(PurchaseStatus.SignatureRequired, 0, "");
                return PurchaseStatus.SignatureRequired;
            }
            if (card != null && Signature != null)
            {
                // The card value goes in the slot the chip path uses for iceData1. iceData2 is
                // normally null here, since stripe reads never set it.
                var magneticPaymentData = await CylaRioApiManager.Instance.PaymentPurchase(readerSn, amount, email, phone, description, additionalFields, card, iceData2, Signature);
                if (magneticPaymentData.ResponseCode == 0 && magneticPaymentData.ErrorCode == 0)
                {
                    PurchaseStatusUpdated?.Invoke(PurchaseStatus.Success, 0, "");
                    PaymentDataReceived?.Invoke(magneticPaymentData);
                    return PurchaseStatus.Success;
                }
                else
                {
                    PurchaseStatusUpdated?.Invoke(PurchaseStatus.Error, magneticPaymentData.ErrorCode, magneticPaymentData.ErrorDescription + " (код: " + magneticPaymentData.ErrorCode + ")");
                    return PurchaseStatus.Error;
                }
            }
            if (iceData1 != null)
            {
                // Queried only once per purchase; the call after a signature reuses the cached
                // result.
                if (signRequeredModel == null)
                    signRequeredModel = await CylaRioApiManager.Instance.CheckCVM(readerSn, iceData1, iceData2);

                // A null CVM result skips all branches and ends in the generic error below.
                if (signRequeredModel != null)
                {
                    if (signRequeredModel.ErrorCode != 0)
                    {
                        PurchaseStatusUpdated?.Invoke(PurchaseStatus.Error, signRequeredModel.ErrorCode, signRequeredModel.ErrorDescription);
                        return PurchaseStatus.Error;
                    }
                    else if (signRequeredModel.SignRequired && Signature == null)
                    {
                        PurchaseStatusUpdated?.Invoke(PurchaseStatus.SignatureRequired, 0, "");
                        return PurchaseStatus.SignatureRequired;
                    }
                    else if (signRequeredModel.SignRequired)
                    {
                        var signedPaymentData = await CylaRioApiManager.Instance.PaymentPurchase(readerSn, amount, email, phone, description, additionalFields, iceData1, iceData2, Signature);
                        if (signedPaymentData.ErrorCode == 0)
                        {
                            PurchaseStatusUpdated?.Invoke(PurchaseStatus.Success, 0, "");
                            PaymentDataReceived?.Invoke(signedPaymentData);
                            return PurchaseStatus.Success;
                        }
                        else
                        {
                            PurchaseStatusUpdated?.Invoke(PurchaseStatus.Error, signedPaymentData.ErrorCode, signedPaymentData.ErrorDescription + " (код: " + signedPaymentData.ResponseCode + ")");
                            return PurchaseStatus.Error;
                        }
                    }
                    else
                    {
                        var chipPaymentData = await CylaRioApiManager.Instance.PaymentPurchase(readerSn, amount, email, phone, description, additionalFields, iceData1, iceData2, null);
                        if (chipPaymentData.ErrorCode == 0)
                        {
                            PurchaseStatusUpdated?.Invoke(PurchaseStatus.Success, 0, "");
                            PaymentDataReceived?.Invoke(chipPaymentData);
                            return PurchaseStatus.Success;
                        }
                        else
                        {
                            PurchaseStatusUpdated?.Invoke(PurchaseStatus.Error, chipPaymentData.ErrorCode, chipPaymentData.ErrorDescription + " (код: " + chipPaymentData.ResponseCode + ")");
                            return PurchaseStatus.Error;
                        }
                    }
                }
            }
            // Reached with neither card nor ICEData1, or when the CVM check returned null; the
            // message is empty.
            PurchaseStatusUpdated?.Invoke(PurchaseStatus.Error, 0, "");
            return PurchaseStatus.Error;
        }
    }
}
