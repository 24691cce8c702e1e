using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorviRia.Engine.Enums;
using DorviRia.Engine.Network.Rest.Models.Responses;
using DorviRiaWrapper;
using EvnoVia.Engine.Enums;
using Xunit;
using static DorviRia.Tests.ServiceFixture;
using SdkLoginStatus = DorviRia.Engine.Enums.LoginStatus;
using SdkCardType = DorviRia.Engine.Enums.CardType;
using WrapperCardType = DorviRiaWrapper.CardType;
using WrapperLoginStatus = DorviRiaWrapper.LoginStatus;

namespace DorviRia.Tests
{
    /// <summary>
    /// One test a job, through CylaRioLogic, ComCylaRioLogic and the wrapper as their callers use
    /// them, against the service stand-in and the simulated reader.
    /// </summary>
    [Collection("Service")]
    public class JobTests
    {
        /// <summary>
        /// Bytes sent whenever a purchase asks for a signature. ContinuePurchaseWithSignature
        /// refuses null, as PurchaseInputChecks shows, so a non-null array is needed.
        /// </summary>
        static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47 };
        /// <summary>
        /// The same instance the fixture initialised and logged in. Settings made through it, such
        /// as the locale that Prepare sets, carry over into the next test.
        /// </summary>
        readonly CylaRioLogic logic = CylaRioLogic.Instance;

        #region Helpers

        /// <summary>
        /// Makes one successful chip purchase and returns the model from the payment data event.
        /// The handler is attached before Purchase starts, so the event is caught whether it comes
        /// before or after Purchase's task ends. It is removed in finally so handlers do not pile
        /// up on the singleton.
        /// </summary>
        async Task<PaymentResponseModel> PayByChip(decimal amount)
        {
            Prepare("chip");
            // RunContinuationsAsynchronously keeps the awaiting test code from running inline on
            // the thread that raises the event.
            var paid = new TaskCompletionSource<PaymentResponseModel>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<PaymentResponseModel> handler = payment => paid.TrySetResult(payment);
            logic.PaymentDataReceived += handler;
            try
            {
                Assert.Equal(PurchaseStatus.Success, await logic.Purchase(Reader, amount, "chip", "", "").WaitAsync(Timeout));
                // Purchase only returns a status. The payment model arrives solely through the
                // event, so it is awaited on its own.
                return await paid.Task.WaitAsync(Timeout);
            }
            finally
            {
                logic.PaymentDataReceived -= handler;
            }
        }

        /// <summary>
        /// Starts a wrapper purchase, answers a signature request, and returns how it ended with the
        /// events it raised on the way.
        /// </summary>
        static async Task<(string outcome, List<string> events)> Run(IPurchase purchase)
        {
            // Holds wrapper events in the order they were raised, e.g. ["ready", "signature"] for
            // a purchase that needs a signature.
            var events = new List<string>();
            var outcome = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            purchase.onReaderReady += () => events.Add("ready");
            purchase.onSignatureRequired += () =>
            {
                events.Add("signature");
                // The signature is answered from inside the event so the purchase can go on. A
                // chip purchase with offline PIN never raises this event.
                purchase.continuePurchaseWithSignature(Signature);
            };
            purchase.onSuccess += id => outcome.TrySetResult("paid " + id);
            // Errors are folded into the same outcome text, e.g. "Canceled: Purchase canceled", so
            // tests compare one string whether the purchase paid or failed.
            purchase.onError += (error, code, message) => outcome.TrySetResult($"{error}: {message}");
            purchase.startPurchase();
            return (await outcome.Task.WaitAsync(Timeout), events);
        }

        /// <summary>
        /// Completes when the SDK reports that the reader connection ended a purchase.
        /// </summary>
        Task<string> ReaderConnectErrorMessage()
        {
            // The handler removes itself on the first ReaderConnectError and ignores every other
            // status. Callers subscribe before the purchase starts so the status is not missed.
            var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<PurchaseStatus, int, string> handler = null;
            handler = (status, code, message) =>
            {
                if (status == PurchaseStatus.ReaderConnectError)
                {
                    logic.PurchaseStatusUpdated -= handler;
                    ended.TrySetResult(message);
                }
            };
            logic.PurchaseStatusUpdated += handler;
            return ended.Task.WaitAsync(Timeout);
        }

        static IPurchase CreatePurchase(CylaRio cylaRio, float amount)
        {
            // Both readers listed in PINPAD_DEVICES must be in range. The purchase goes to Reader,
            // the first of them, with a ten-digit phone number, the form the input checks accept.
            Assert.Equal(2, cylaRio.getAvailableDevices());
            return cylaRio.createPurchase(Reader.Id, amount, "wrapper", "buyer@example.com", "9001234567");
        }

        #endregion

        [Fact]
        public void Login_GivesSuccessOrTheServiceRefusalThroughTheEvent()
        {
            var com = new ComCylaRioLogic();
            // The third argument is an empty string; login results come only through
            // LoginResultReceived.
            com.Init(Language.en, true, "");
            var results = new List<(SdkLoginStatus, int, string)>();
            com.LoginResultReceived += (status, code, message) => results.Add((status, code, message));

            // A wrong password gives Error, and the event carries code 1 and the service's
            // message. The correct login then gives Success with code 0 and an empty message. Both
            // results are recorded in call order.
            Assert.Equal(SdkLoginStatus.Error, com.Login(Login, "wrong", false));
            Assert.Equal(SdkLoginStatus.Success, com.Login(Login, Password, true));
            Assert.Equal(new[] { (SdkLoginStatus.Error, 1, "Wrong login or password"), (SdkLoginStatus.Success, 0, "") }, results);
        }

        [Fact]
        public async Task LoginWithToken_LogsInWithTheSavedToken()
        {
            // A login with true as the third argument comes first, and LoginWithToken on the
            // shared instance then succeeds.
            Assert.Equal(SdkLoginStatus.Success, await logic.Login(Login, Password, true));
            Assert.Equal(SdkLoginStatus.Success, await logic.LoginWithToken());
            Assert.Equal("Test Shop LLC", logic.ClientName);

            // A new ComCylaRioLogic that was never given a password also logs in by token. Its
            // Purchase with a null reader fails at once with Error, and both events reach this
            // instance's handlers in call order.
            var com = new ComCylaRioLogic();
            var events = new List<string>();
            com.LoginResultReceived += (status, code, message) => events.Add("login " + status);
            com.PurchaseStatusUpdated += (status, code, message) => events.Add("purchase " + status);
            Assert.Equal(SdkLoginStatus.Success, com.LoginWithToken());
            Assert.Equal(PurchaseStatus.Error, com.Purchase(null, 10, "", "", ""));
            Assert.Equal(new[] { "login Success", "purchase Error" }, events);
        }

        [Fact]
        public async Task ClientInfo_GivesTheAccountAndItsLimits()
        {
            var cylaRio = new CylaRio();
            Assert.Equal(WrapperLoginStatus.Success, cylaRio.login(Login, Password, true));
            IClientInfo info = cylaRio.getClientInfo();

            // The minimum 1 and maximum 100000 here are the bounds the purchase input checks
            // enforce.
            Assert.Equal(("Cashier 1", "Test Shop LLC", 1f, 100000f), (info.getUserName(), info.getClientName(), info.getMinPaymentAmount(), info.getMaxPaymentAmount()));
            Assert.Equal((100L, 1000000m), (logic.MaxPaymentsPerDayCount, logic.MaxPaymentsPerDaySum));
            Payments today = await logic.GetPayments(DateTime.Today, DateTime.Today.AddDays(1));
            // Payments from other tests are counted too, so only the sum of today's unreversed
            // payments is compared, not a fixed value.
            Assert.Equal(today.Items.Where(p => !p.isReversaled).Sum(p => (decimal)p.Amount), logic.CurrentPaymentSum);
        }

        [Fact]
        public void AvailableDevices_ListsEveryReaderInRange()
        {
            var cylaRio = new CylaRio();
            // PINPAD_DEVICES lists two readers, and index 1 is its second entry.
            Assert.Equal(2, cylaRio.getAvailableDevices());
            ICylaRioDevice second = cylaRio.getAvailableDevice(1);

            Assert.Equal(("00:1B:35:00:00:02", "Reader Two"), (second.getId(), second.getName()));
            Assert.Equal(new[] { "Reader One", "Reader Two" }, new ComCylaRioLogic().GetAvailableDevices().Select(d => d.Name));
        }

        [Fact]
        public async Task ChipPurchase_ThroughTheWrapper_GivesThePaymentAndSlipFields()
        {
            Prepare("chip");
            var statuses = new List<PurchaseStatus>();
            Action<PurchaseStatus, int, string> handler = (status, code, message) => statuses.Add(status);
            logic.PurchaseStatusUpdated += handler;
            var cylaRio = new CylaRio();
            // A purchase that is created but never started hears nothing of the one that runs.
            var staleEvents = new List<string>();
            // Two purchases are created on one CylaRio. Only the second is started.
            IPurchase stale = CreatePurchase(cylaRio, 10f);
            stale.onReaderReady += () => staleEvents.Add("ready");
            stale.onSuccess += id => staleEvents.Add("paid");
            IPurchase purchase = CreatePurchase(cylaRio, 42.5f);
            var (outcome, events) = await Run(purchase);
            logic.PurchaseStatusUpdated -= handler;
            // The stale purchase hears none of the running purchase's events.
            Assert.Empty(staleEvents);

            IPaymentInfo info = purchase.getPaymentInfo();
            Assert.Equal("paid " + info.getTransactionId(), outcome);
            // A chip card with offline PIN raises only "ready" and never "signature".
            Assert.Equal(new[] { "ready" }, events);
            // Statuses the SDK raises for a chip purchase, in the order they arrive.
            Assert.Equal(new[] { PurchaseStatus.ConnectingReader, PurchaseStatus.ReaderReady, PurchaseStatus.Processing, PurchaseStatus.Success }, statuses);
            // The amount goes in as a float, and the card number comes back masked.
            Assert.Equal((42.5f, "427638******5678", WrapperCardType.Chip, PurchaseAuthType.OfflinePin), (info.getAmount(), info.getPan(), info.getCardType(), info.getAuthType()));
            Assert.Equal((info.getTransactionId(), "wrapper", "Cashier 1"), (info.getSlipId(), info.getDescription(), info.getOperatorName()));
            // The authorisation code has six digits and the RRN has twelve.
            Assert.Matches("^[0-9]{6}$", info.getAuthCode());
            Assert.Matches("^[0-9]{12}$", info.getRrn());
        }

        [Theory]
        [InlineData("PINPAD_PACKET", "3")]
        [InlineData("PINPAD_BUSY", "2")]
        public async Task ChipPurchase_PaysWhenTheReaderSendsItsRepliesInPiecesOrAnswersBusyFirst(string setting, string value)
        {
            // Changes how the simulated reader behaves for this one purchase. The variable is
            // cleared in finally so later connections get the default behaviour.
            Environment.SetEnvironmentVariable(setting, value);
            try
            {
                Assert.Equal(16.5f, (await PayByChip(16.5m)).Amount);
            }
            finally
            {
                Environment.SetEnvironmentVariable(setting, null);
            }
        }

        [Fact]
        public async Task WrapperPurchase_WhoseSlipCannotBeFetched_IsReversedAndReported()
        {
            Prepare("chip");
            var manager = EvnoVia.Engine.Network.CylaRioApiManager.Instance;
            string address = manager.BaseAddress;
            Action<PaymentResponseModel> serviceGone = payment => manager.BaseAddress = "http://127.0.0.1:1/";
            logic.PaymentDataReceived += serviceGone;
            try
            {
                Assert.Equal("Reversal: Get slip cheque error", (await Run(CreatePurchase(new CylaRio(), 10f))).outcome);
            }
            finally
            {
                logic.PaymentDataReceived -= serviceGone;
                // Restoring the address matters, or every later test in the collection would lose
                // the service.
                manager.BaseAddress = address;
            }
        }

        [Fact]
        public async Task ChipPurchaseWithSignatureCvm_ThroughTheWrapper_AsksForTheSignatureThenPays()
        {
            // This card needs a signature as its verification method, so the event list gains
            // "signature" after "ready" and the auth type becomes Sign.
            Prepare("chip-sign");
            IPurchase purchase = CreatePurchase(new CylaRio(), 20f);
            var (outcome, events) = await Run(purchase);

            Assert.Equal("paid " + purchase.getPaymentInfo().getTransactionId(), outcome);
            Assert.Equal(new[] { "ready", "signature" }, events);
            Assert.Equal(PurchaseAuthType.Sign, purchase.getPaymentInfo().getAuthType());
        }

        [Fact]
        public async Task StripePurchase_AsksForTheSignatureThenChargesTheExactAmountWithTheCallersFields()
        {
            Prepare("stripe");
            var paid = new TaskCompletionSource<PaymentResponseModel>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<PaymentResponseModel> handler = payment => paid.TrySetResult(payment);
            logic.PaymentDataReceived += handler;

            // A stripe purchase stops at SignatureRequired. The anonymous object is stored as the
            // payment's additional fields in JSON form.
            Assert.Equal(PurchaseStatus.SignatureRequired, await logic.Purchase(Reader, 150.75m, "stripe", "", "", new { order = 17 }).WaitAsync(Timeout));
            Assert.Equal(PurchaseStatus.Success, await logic.ContinuePurchaseWithSignature(Signature).WaitAsync(Timeout));
            PaymentResponseModel payment = await paid.Task.WaitAsync(Timeout);
            logic.PaymentDataReceived -= handler;

            // The payment is found by its id in a window of five minutes either side of now.
            Payment stored = (await logic.GetPayments(DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5))).Items.Single(p => p.Id == payment.TransactionId);
            Assert.Equal((150.75f, "{\"order\":17}"), (stored.Amount, stored.AdditionalFields));
            var cheque = (await logic.GetSlipCheque(payment.TransactionId)).Cheque;
            Assert.Equal((SdkCardType.Magnet, AuthType.Sign), (cheque.CardType, cheque.AuthType));
        }

        [Theory]
        [InlineData(Language.en, "Please select reader", "Amount can not be greater than maximum.", "Amount can not be less than minimum.", "Incorrect phone number!", "Incorrect email address!", "Please sign!")]
        [InlineData(Language.ru, "Выберите терминал из списка", "Сумма не может быть больше максимальной.", "Сумма не может быть меньше минимальной.", "Неверный номер телефона!", "Неверный адрес.", "Вы должны расписаться!")]
        public async Task PurchaseInputChecks_RefuseWithTheMessageOfTheLocale(Language locale, string noReader, string tooMuch, string tooLittle, string badPhone, string badEmail, string noSignature)
        {
            // Each call below fails a different input check. The messages must come in call order
            // and in the chosen locale.
            Prepare("chip", locale);
            var messages = new List<string>();
            Action<PurchaseStatus, int, string> handler = (status, code, message) => messages.Add(status + " " + message);
            logic.PurchaseStatusUpdated += handler;
            try
            {
                await logic.Purchase(null, 10, "", "", "");
                // 100000.01 is one cent over the maximum and 0.99 one cent under the minimum of 1.
                await logic.Purchase(Reader, 100000.01m, "", "", "");
                await logic.Purchase(Reader, 0.99m, "", "", "");
                // A nine-digit phone number and a ten-digit one with dashes are both refused.
                await logic.Purchase(Reader, 10, "", "", "900123456");
                await logic.Purchase(Reader, 10, "", "", "900-123-4567");
                await logic.Purchase(Reader, 10, "", "buyer.example.com", "");
                await logic.ContinuePurchaseWithSignature(null);
            }
            finally
            {
                logic.PurchaseStatusUpdated -= handler;
            }

            // The amount messages end with the limit that was crossed, e.g. tooMuch + "100000".
            // That is why those two expected messages have a number appended.
            Assert.Equal(new[] { noReader, tooMuch + "100000", tooLittle + "1", badPhone, badPhone, badEmail, noSignature }.Select(m => "Error " + m), messages);
        }

        [Fact]
        public async Task CancelPurchase_EndsAPurchaseThatWaitsForTheCard()
        {
            // With "none" the reader presents no card, so the purchase stays waiting for one.
            Prepare("none");
            var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<PurchaseStatus, int, string> handler = (status, code, message) =>
            {
                if (status == PurchaseStatus.ReaderReady) ready.TrySetResult();
            };
            logic.PurchaseStatusUpdated += handler;
            // Subscribed before the purchase starts, so the ReaderConnectError cannot be missed.
            Task<string> ended = ReaderConnectErrorMessage();
            Task<PurchaseStatus> purchase = logic.Purchase(Reader, 10, "", "", "");
            await ready.Task.WaitAsync(Timeout);
            logic.PurchaseStatusUpdated -= handler;
            // The pause lets the purchase move past ReaderReady into waiting for the card before
            // it is canceled.
            await Task.Delay(300);
            logic.CancelPurchase();

            // A cancel during the card wait ends the purchase as ReaderConnectError, with the
            // disconnect message.
            Assert.Equal(PurchaseStatus.ReaderConnectError, await purchase.WaitAsync(Timeout));
            Assert.Equal("Payment reader was disconnected please connect to reader again.", await ended);
        }

        [Fact]
        public async Task CardTimeoutFromTheReader_EndsThePurchaseWithItsMessage()
        {
            // Here the reader itself reports the card timeout, and the SDK passes on that
            // timeout's message.
            Prepare("timeout");
            Task<string> ended = ReaderConnectErrorMessage();

            Assert.Equal(PurchaseStatus.ReaderConnectError, await logic.Purchase(Reader, 10, "", "", "").WaitAsync(Timeout));
            Assert.Equal("Card waiting time has expired. Try again.", await ended);
        }

        [Fact]
        public async Task WrapperCancel_ReportsCanceledAndEndsTheReaderWait()
        {
            Prepare("none");
            IPurchase purchase = CreatePurchase(new CylaRio(), 10f);
            Task<string> ended = ReaderConnectErrorMessage();
            // The pause lets the purchase reach the card wait before the cancel is sent.
            purchase.onReaderReady += async () =>
            {
                await Task.Delay(300);
                purchase.cancelPurchase();
            };

            // The wrapper reports Canceled, while the SDK underneath still ends the reader wait
            // with ReaderConnectError.
            Assert.Equal("Canceled: Purchase canceled", (await Run(purchase)).outcome);
            Assert.Equal("Payment reader was disconnected please connect to reader again.", await ended);
        }

        [Fact]
        public async Task WrapperCardInsertTimeout_ReportsTimeoutAndEndsTheReaderWait()
        {
            Prepare("none");
            var cylaRio = new CylaRio();
            // A short card insert timeout. With no card presented, the wrapper gives up with
            // Timeout.
            cylaRio.setCardInsertTimeout(500);
            IPurchase purchase = CreatePurchase(cylaRio, 10f);
            Task<string> ended = ReaderConnectErrorMessage();

            Assert.Equal("Timeout: Card insert timeout", (await Run(purchase)).outcome);
            Assert.Equal("Payment reader was disconnected please connect to reader again.", await ended);
        }

        [Fact]
        public async Task GetPayments_ListsThePaymentsOfTheRange()
        {
            PaymentResponseModel first = await PayByChip(11.5m);
            PaymentResponseModel second = await PayByChip(12.25m);

            // Both payments fall inside the five-minute window around now.
            Payment[] payments = new ComCylaRioLogic().GetPayments(DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5));
            Assert.Equal(11.5f, payments.Single(p => p.Id == first.TransactionId).Amount);
            Assert.Equal(12.25f, payments.Single(p => p.Id == second.TransactionId).Amount);
            // Every payment in the window was made with the same simulated chip card.
            Assert.All(payments, p => Assert.Equal("427638******5678", p.Pan));
            // A range from three to two days ago holds none of the payments made during the test
            // run.
            Assert.Empty(new ComCylaRioLogic().GetPayments(DateTime.Now.AddDays(-3), DateTime.Now.AddDays(-2)));
        }

        [Fact]
        public async Task DoReversal_ReversesAPaymentOnce()
        {
            PaymentResponseModel payment = await PayByChip(13m);
            var results = new List<Status>();
            Action<Status> handler = results.Add;
            logic.ReversalResultReceived += handler;

            // The first reversal succeeds and the second is refused. ReversalResultReceived
            // reports both in order.
            Assert.Equal(Status.Success, await logic.DoReversal(payment.TransactionId));
            Assert.Equal(Status.Error, await logic.DoReversal(payment.TransactionId));
            logic.ReversalResultReceived -= handler;

            Assert.Equal(new[] { Status.Success, Status.Error }, results);
            Payment stored = (await logic.GetPayments(DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5))).Items.Single(p => p.Id == payment.TransactionId);
            // Once reversed, a payment is marked as reversed and can no longer be reversed.
            Assert.Equal((true, false), (stored.isReversaled, stored.CanBeReversaled));
        }

        [Fact]
        public async Task GetSlipCheque_GivesTheChequeOfAStoredPayment()
        {
            PaymentResponseModel payment = await PayByChip(14m);

            var cheque = new ComCylaRioLogic().GetSlipCheque(payment.TransactionId).Cheque;
            // The cheque repeats the payment's id, amount, masked card and auth type. The
            // description is the "chip" that PayByChip passes.
            Assert.Equal((payment.TransactionId, 14f, "427638******5678", SdkCardType.Chip, AuthType.OfflinePin), (cheque.Id, cheque.Amount, cheque.Card, cheque.CardType, cheque.AuthType));
            Assert.Equal(("Test Shop LLC", "1 Test Street", "chip"), (cheque.ClientName, cheque.Address, cheque.Description));
            // An unknown id gives a non-zero ErrorCode instead of throwing.
            Assert.NotEqual(0, (await logic.GetSlipCheque("unknown")).ErrorCode);
        }

        [Fact]
        public async Task PushReceipt_IsAcceptedForAStoredPaymentOnly()
        {
            PaymentResponseModel payment = await PayByChip(15m);

            // A receipt push is accepted for a stored payment and refused for an id the service
            // does not know.
            Assert.True(await logic.PushReceipt(true, payment.TransactionId, "PRN-1"));
            Assert.False(await logic.PushReceipt(true, "unknown", "PRN-1"));
        }
    }
}
