/*
 * Starts the API server named in the test assembly's metadata on a free loopback port and waits
 * until it accepts connections. It then sets the environment the SDK and the simulated readers
 * read, initialises CylaRioLogic and logs it in. Prepare lets each test choose the card and the
 * message language before a purchase, and Dispose stops the server once the collection ends. Test
 * parallelization is off for the whole assembly, so tests take turns at the singleton and the
 * environment variables.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DorviRia;
using DorviRia.Engine.Enums;
using EvnoVia.Engine.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorviRia.Tests
{
    /// <summary>
    /// Starts the payment service stand-in on a free loopback port and points the SDK and the
    /// simulated readers at it. CylaRioLogic is a process-wide singleton, so every test that uses it
    /// runs in this one collection.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string Login = "cashier";
        public const string Password = "secret";
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// The first of the two readers in PINPAD_DEVICES.
        /// </summary>
        public static readonly BluetoothDeviceModel Reader = new BluetoothDeviceModel { Id = "00:1B:35:00:00:01", Name = "Reader One" };

        readonly Process server;

        public ServiceFixture()
        {
            // Port 0 lets the system pick a free port. The listener is stopped again so the server
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Single throws unless the assembly carries exactly one "ApiServer" metadata entry.
            string serverDll = typeof(ServiceFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ApiServer").Value;
            server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { serverDll, "--urls", $"http://127.0.0.1:{port}" } });
            // The server takes time to start, and requests made before it listens would fail.
            WaitForPort(port);

            // Both variables are set before Init and the login that follow.
            Environment.SetEnvironmentVariable("DORVIRIA_STAGE_URL", $"http://127.0.0.1:{port}/");
            Environment.SetEnvironmentVariable("PINPAD_DEVICES", "00:1B:35:00:00:01=Reader One;00:1B:35:00:00:02=Reader Two");
            CylaRioLogic.Instance.Init(Language.en, true);
            // The constructor cannot await, so it blocks on Result. A failed login fails the whole
            // collection.
            Assert.Equal(LoginStatus.Success, CylaRioLogic.Instance.Login(Login, Password, true).Result);
        }

        static void WaitForPort(int port)
        {
            var deadline = DateTime.Now + Timeout;
            while (true)
            {
                // A failed connect is retried every 200 ms. Once the deadline passes the filter no
                // longer matches, and the SocketException propagates.
                try
                {
                    using var client = new TcpClient();
                    client.Connect(IPAddress.Loopback, port);
                    return;
                }
                catch (SocketException) when (DateTime.Now < deadline)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Sets the card the simulated reader is given and the SDK's message language.
        /// </summary>
        public static void Prepare(string card, Language locale = Language.en)
        {
            // BluetoothClient.Connect reads PINPAD_CARD, so the choice applies from the next
            // connection on.
            Environment.SetEnvironmentVariable("PINPAD_CARD", card);
            CylaRioLogic.Instance.locale = locale;
        }

        public void Dispose()
        {
            // Kill stops the server process directly, without a graceful shutdown.
            server.Kill();
            server.Dispose();
        }
    }

    /// <summary>
    /// Every test class marked [Collection("Service")] shares the one ServiceFixture instance.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
