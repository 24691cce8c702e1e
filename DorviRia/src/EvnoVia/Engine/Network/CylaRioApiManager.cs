/*
 * Client for the mobile payment REST API, reached through one lazily created instance whose
 * methods each build a small request model and post it to one endpoint through the inherited
 * SendPostAsync. Login stores the returned access token in the inherited token field and keeps the
 * whole response as CurrentUser. PaymentPurchase is the only multi-step flow: it records the
 * request as CurrentPayment, uploads an optional signature first and puts the returned id into the
 * request before posting it. Because this state lives on the single shared instance, each later
 * login or purchase replaces what the previous one left.
 */
using DorviRia.Engine.Models;
using System;
using EvnoVia.Engine.Network.Rest;
using EvnoVia.Engine.Network.Rest.Models;
using EvnoVia.Engine.Helpers;
using EvnoVia.Engine.Network.Rest.Models.Requests;
using DorviRia.Engine.Network.Rest.Models.Requests;
using DorviRia.Engine.Network.Rest.Models.Responses;
using DorviRia.Engine.Enums;
using System.Threading.Tasks;

namespace EvnoVia.Engine.Network
{
    class CylaRioApiManager : BaseRestService
    {
        protected event Action LoginSuccess;

        protected event Action LoginSuccessWithOrder;

        protected event Action PaymentSuccess;

        internal string ClientName;

        internal LoginResponse CurrentUser { get; set; }

        internal string sign { get; set; }

        internal string locale { get; set; }

        static string BaseAddress;

        /// <summary>
        /// Replaced at the start of every PaymentPurchase call, before any network work, so it
        /// reflects the latest attempt even when that attempt stops at the signature upload.
        /// </summary>
        internal PaymentRequestModel CurrentPayment;

        /// <summary>
        /// Marked volatile so a thread that skips the lock in Instance sees a fully constructed
        /// object rather than a stale or partly published reference.
        /// </summary>
        static volatile CylaRioApiManager _instance;

        static readonly object _syncRoot = new object();
        private CylaRioApiManager()
        {
            // The base. prefix is needed because this class declares its own static BaseAddress,
            // which hides the inherited member; without it the assignment would go to that static
            // field instead.
            base.BaseAddress = "https://api-mobile.service.example/";
        }

        public static CylaRioApiManager Instance
        {
            get {
                // Double-checked locking: the outer test avoids the lock once the instance exists,
                // and the inner test stops two threads that both saw null from each creating an
                // instance.
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new CylaRioApiManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// The locale parameter shadows the locale property, so the request gets the Language
        /// argument and the property itself is left unchanged.
        /// </summary>
        internal async Task<LoginResponse> Login(string username, string password, Language locale, string applicationToken)
        {            
            LoginRequest loginRequest = new LoginRequest
            {
                Login = username,
                Password = password,
                Locale = locale,
                ApplicationToken = applicationToken,
                Version = AppVersionHelper.GetFullData()
            };

            LoginResponse loginResponse = await SendPostAsync<LoginResponse>("login", loginRequest, GetCancellationToken());

            // An empty or absent access token leaves any token held from an earlier login in use.
            if (!String.IsNullOrEmpty(loginResponse.AccessToken))
            {
                token = loginResponse.AccessToken;
            }

            // CurrentUser is replaced by every response, including one that carried no token.
            CurrentUser = loginResponse;

            return loginResponse;
        }

        /// <summary>
        /// The sign parameter hides the string sign property here; the bytes go to the "sign"
        /// endpoint and the parsed response is handed back unchanged.
        /// </summary>
        internal async Task<UploadSignResponse> UploadSign(byte[] sign)
        {
            return await UploadDataAsync<UploadSignResponse>("sign", sign, GetCancellationToken());
        }

        /// <summary>
        /// Example: with sign null no upload happens, Sign stays null and the purchase is posted at
        /// once; with sign given and the upload yielding null, the method returns error code 2 and
        /// "purchase" is never called.
        /// </summary>
        internal async Task<PaymentResponseModel> PaymentPurchase(string readerSn, decimal amount, string email, string phone, string description, object additionalFields, string iceData1 = null, string iceData2 = null, byte[] sign = null)
        {
            // Location is read from the static GeoLocationHelper.location at this moment, and the
            // reader type is fixed here rather than taken from the caller.
            CurrentPayment = new PaymentRequestModel
            {
                Amount = amount,
                Description = description,
                Email = email,
                ICEData1 = iceData1,
                ICEData2 = iceData2,
                Lattitude = GeoLocationHelper.location.Lattitude,
                Longitude = GeoLocationHelper.location.Longitude,
                Phone = phone,
                ReaderSerialNumb = readerSn,
                ReaderType = ReaderType.SunyardPinPad,
                AppVersion = AppVersionHelper.GetFullData(),
                OsVersion = Environment.OSVersion.Version.ToString(),
                AdditionalFields = additionalFields,
                DeviceName = null
            };

            UploadSignResponse uploadSignResponse = null;

            if (sign != null)
            {
                uploadSignResponse = await UploadSign(sign);

                if (uploadSignResponse == null) {
                    return new PaymentResponseModel() { ErrorCode=2, ErrorDescription="signature upload failed" };
                }
            }

            // An upload that came back with an empty id still lets the purchase go ahead, only
            // without a Sign value.
            if (uploadSignResponse != null && !string.IsNullOrEmpty(uploadSignResponse.Id))
            {
                CurrentPayment.Sign = uploadSignResponse.Id;
            }

            return await SendPostAsync<PaymentResponseModel>("purchase", CurrentPayment, GetCancellationToken());
        }

        /// <summary>
        /// No check is made here that dateFrom comes before dateTo.
        /// </summary>
        internal async Task<Payments> GetPayments(DateTime dateFrom, DateTime dateTo)
        {
            PaymentInfoRequestModel paymentInfoRequestModel = new PaymentInfoRequestModel
            {
                DateFrom = dateFrom,
                DateTo = dateTo
            };

            return await SendPostAsync<Payments>("payments", paymentInfoRequestModel, GetCancellationToken());
        }

        /// <summary>
        /// Uses the same fixed reader type as PaymentPurchase.
        /// </summary>
        internal async Task<CheckCVMResponseModel> CheckCVM(string readerSn, string ICEData1, string ICEData2)
        {
            CheckCVMRequestModel checkCVMRequestModel = new CheckCVMRequestModel
            {
                ReaderType = ReaderType.SunyardPinPad,
                ICEData1 = ICEData1,
                ICEData2 = ICEData2,
                SerialNumb = readerSn,
            };

            return await SendPostAsync<CheckCVMResponseModel>("checkcvm", checkCVMRequestModel, GetCancellationToken());
        }

        internal async Task<bool> PaymentReversal(string paymentId)
        {
            var paymentReversalRequest = new PaymentReversalRequest
            {
                Id = paymentId
            };

            var result = await SendPostAsync<PaymentReversalResponse>("reversal", paymentReversalRequest, GetCancellationToken());

            // Only a ResponseCode of 0 counts as success; every other code becomes false, and the
            // code itself is not passed to the caller.
            if (result.ResponseCode == 0)
            {
                return true;
            }
            return false;
        }

        internal async Task<SlipResponseModel> GetSlipCheque(string paymentId)
        {
            var slipRequestModel = new SlipRequestModel
            {
                Id = paymentId
            };

            // The parsed response is returned as is, so callers inspect its fields themselves.
            return await SendPostAsync<SlipResponseModel>("getSlipCheque", slipRequestModel, GetCancellationToken());
        }

        internal async Task<bool> PushReceipt(bool fiscalMode, string transactionId, string printerSerialNumb)
        {            
            var pushReceiptRequestModel = new PushReceiptRequestModel
            {
                FiscalMode = fiscalMode,
                TransactionId = transactionId,
                PrinterSerialNumb = printerSerialNumb
            };

            // The reply is read only for its error code: ErrorCode 0 gives true and any other
            // value false.
            var result = await SendPostAsync<ErrorResponseModel>("add_receipt", pushReceiptRequestModel, GetCancellationToken());

            if (result.ErrorCode == 0)
            {
                return true;
            }
            return false;
        }
    }
}
