/*
 * Logs in, prints the account's name and amount limits, takes the first reader found and runs a
 * purchase on it, then blocks the main thread on a ManualResetEvent until the onSuccess or onError
 * handler sets it. The handlers are attached before startPurchase is called. The exit code comes
 * from paid, which only onSuccess sets: 0 when paid, 1 for a refused login, no reader or a failed
 * payment, and 2 for wrong arguments.
 */
using System;
using System.Globalization;
using System.Threading;
using DorviRiaWrapper;

namespace Checkout
{
    /// <summary>
    /// Runs one card payment through the wrapper's CylaRio, as a cashier program does over COM.
    /// Arguments: login password amount e-mail.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: Checkout <login> <password> <amount> <e-mail>");
                return 2;
            }

            var cylaRio = new CylaRio();
            LoginStatus status = cylaRio.login(args[0], args[1], true);
            Console.WriteLine("Login: {0}", status);
            if (status != LoginStatus.Success)
            {
                return 1;
            }

            IClientInfo client = cylaRio.getClientInfo();
            Console.WriteLine("Client: {0}, cashier: {1}, amount from {2} to {3}",
                client.getClientName(), client.getUserName(), client.getMinPaymentAmount(), client.getMaxPaymentAmount());

            int count = cylaRio.getAvailableDevices();
            Console.WriteLine("Readers found: {0}", count);
            if (count < 1)
            {
                return 1;
            }
            // Index 0 is the first of the readers that getAvailableDevices counted.
            ICylaRioDevice device = cylaRio.getAvailableDevice(0);
            Console.WriteLine("Reader: {0} ({1})", device.getName(), device.getId());

            // InvariantCulture makes '.' the decimal point on every machine, so "12.50" reads as
            // 12.5; text that is not a number throws FormatException.
            float amount = float.Parse(args[2], CultureInfo.InvariantCulture);
            IPurchase purchase = cylaRio.createPurchase(device.getId(), amount, "Checkout example", args[3], "");
            var done = new ManualResetEvent(false);
            bool paid = false;

            purchase.onReaderReady += () => Console.WriteLine("Reader ready: insert or swipe the card");
            purchase.onSignatureRequired += () =>
            {
                Console.WriteLine("Signature required: sending the customer's signature");
                // Answers the signature request from inside the handler, passing a fixed
                // eight-byte array as the signature data.
                purchase.continuePurchaseWithSignature(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            };
            purchase.onSuccess += (transactionId) =>
            {
                IPaymentInfo info = purchase.getPaymentInfo();
                Console.WriteLine("Paid: transaction {0}", transactionId);
                Console.WriteLine("  amount {0}, card {1} ({2}), auth {3}", info.getAmount(), info.getPan(), info.getCardType(), info.getAuthType());
                Console.WriteLine("  approval {0}, RRN {1}, date {2}", info.getAuthCode(), info.getRrn(), info.getDate());
                Console.WriteLine("  {0}, {1}, cashier {2}, terminal {3}", info.getClientName(), info.getAddress(), info.getOperatorName(), info.getTerminal());
                // paid is written before Set, so Main reads it only after WaitOne has returned.
                paid = true;
                done.Set();
            };
            purchase.onError += (error, code, message) =>
            {
                Console.WriteLine("Error: {0}, code {1}: {2}", error, code, message);
                done.Set();
            };

            purchase.startPurchase();
            // Blocks with no time limit until onSuccess or onError calls Set.
            done.WaitOne();
            return paid ? 0 : 1;
        }
    }
}
