/*
 * Exercises the client's web-service layers against the server at Stubs.Url. These are the Center
 * REST API through ClientApiClient, the Center SOAP proxies ClientUtils and Security, the host
 * search in ClientService, and the host session API of Client.Instance. Several of them keep
 * process-wide state: the center.api.url preference, ClientApi's private INSTANCE and
 * CircuitBreaker fields, the finder's stored host and FoundNewHost flag, and the single Client.
 * The tests reset that state by reflection or keep dependent cases in one class, whose cases xUnit
 * runs one after another.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Services.Protocols;
using Polly.CircuitBreaker;
using SelsaNix.Models;
using SelsaNix.Utils;
using SelsaNix.WebServiceCommunications.ClientApi;
using SelsaNix.WebServiceCommunications.HostJson;
using SelsaNix.WebServiceCommunications.ZaldenorCenterClientService;
using SelsaNix.WebServiceCommunications.ZaldenorCenterSecurity;
using Xunit;
using Address = SelsaNix.Models.Address;
using HostFinder = SelsaNix.WebServiceCommunications.Host.ClientService;
using HostInfo = SelsaNix.Models.HostInfo;
using SoapAddress = SelsaNix.WebServiceCommunications.ZaldenorCenterClientService.Address;
using SoapHostInfo = SelsaNix.WebServiceCommunications.ZaldenorCenterClientService.HostInfo;

namespace SelsaNix.Tests
{
    // The Center REST API.
    public class CenterApiTests
    {
        /// <summary>
        /// A fresh instance is built per case, so the preference points back at Stubs.Url before
        /// every case, including after the token case sets a closed port.
        /// </summary>
        public CenterApiTests()
        {
            Stubs.UseCenterApi();
        }

        [Fact]
        public async Task HostInfoAndAddressesOfAKeyHighestPriorityFirst()
        {
            HostInfo info = await ClientApiClient.GetHostInfoForProductKey("DEMO-0001-ACCT");
            Address[] addresses = await ClientApiClient.GetAddressesForProductKey("DEMO-0001-ACCT");
            // Array.Sort uses Address's own comparison; the case expects it to put local before
            // backup.
            Array.Sort(addresses);

            Assert.Equal("Accounts", info.Name);
            Assert.Equal("accounts.exe", info.AppHandle);
            Assert.Equal(new[] { "local", "backup" }, addresses.Select(a => a.Name));
            Assert.Equal(Stubs.Url.Port, addresses[0].Port);
        }

        [Fact]
        public async Task UnknownKeyIsAnError()
        {
            // An unknown key fails differently per call: InvalidDataException for addresses,
            // HttpListenerException for host info. ThrowsAsync requires these exact types.
            await Assert.ThrowsAsync<InvalidDataException>(() => ClientApiClient.GetAddressesForProductKey("NO-SUCH-KEY"));
            await Assert.ThrowsAsync<HttpListenerException>(() => ClientApiClient.GetHostInfoForProductKey("NO-SUCH-KEY"));
        }

        [Fact]
        public async Task FailedTokenRequestIsMadeAgainAndAnExpiredTokenRenewed()
        {
            // Clearing the private static INSTANCE forces ClientApi to be built again. If the
            // field is renamed, GetField returns null and this line throws.
            typeof(ClientApi).GetField("INSTANCE", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Nothing listens on ClosedPort, so the token request fails; the case expects the
            // failure as an AggregateException.
            Preferences.Set("center.api.url", "http://127.0.0.1:" + HostFinderTests.ClosedPort() + "/");
            await Assert.ThrowsAsync<AggregateException>(() => ClientApiClient.GetHostInfoForProductKey("DEMO-0001-ACCT"));
            Stubs.UseCenterApi();

            // Once the preference points back at the server, the same call succeeds, so a failed
            // token request is not kept.
            Assert.Equal("Accounts", (await ClientApiClient.GetHostInfoForProductKey("DEMO-0001-ACCT")).Name);
            // The stand-in's tokens last two seconds.
            Thread.Sleep(2500);
            // This call comes after the token has expired, so it succeeds only if a new token is
            // fetched.
            Assert.Equal("Accounts", (await ClientApiClient.GetHostInfoForProductKey("DEMO-0001-ACCT")).Name);
        }

        [Fact]
        public async Task FailuresInARowOpenTheBreaker()
        {
            // The finally block resets the shared breaker by reflection, so later cases are not
            // refused while it would otherwise stay open.
            try
            {
                for (int i = 0; i < 5; i++)
                    await Assert.ThrowsAnyAsync<Exception>(() => ClientApiClient.GetHostInfoForProductKey("NO-SUCH-KEY"));

                await Assert.ThrowsAsync<BrokenCircuitException>(() => ClientApiClient.GetHostInfoForProductKey("DEMO-0001-ACCT"));
            }
            finally
            {
                ((ICircuitBreakerPolicy)typeof(ClientApi).GetField("CircuitBreaker", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Reset();
            }
        }
    }

    // The Center SOAP services.
    public class CenterSoapTests
    {
        private readonly ClientUtils utils = new ClientUtils { Url = new Uri(Stubs.Url, "Client/ClientUtils.asmx").ToString() };

        [Fact]
        public void HostInfoPingMailAndLogin()
        {
            SoapHostInfo info = utils.GetHostInfo("DEMO-0001-ACCT");

            Assert.Equal("Accounts", info.Name);
            Assert.Equal(new Guid("6f1c3a52-8d0e-4b7a-9c21-0a5e4d3b2f10"), info.SystemAppId);
            // The SOAP answer lists addresses as backup then local, the reverse of the sorted REST
            // case.
            Assert.Equal(new[] { "backup", "local" }, info.Addresses.Select(a => a.Name));
            Assert.Equal("pong", utils.PingCenter());
            utils.SendEmailSupport("Client log", "<p>attached</p>", true);

            Security security = new Security { Url = new Uri(Stubs.Url, "Security/Security.asmx").ToString() };
            // Login returns nothing to check; success means no SoapException, which the wrong
            // password does raise.
            security.Login("support", "center-secret");
            Assert.Throws<SoapException>(() => security.Login("support", "wrong"));
        }

        [Fact]
        public void UnknownKeyIsASoapFault()
        {
            Assert.Throws<SoapException>(() => utils.GetHostInfo("NO-SUCH-KEY"));
        }

        [Fact]
        public void UpgradeInformationIsReadAndAnEmptyAnswerIsNull()
        {
            UpgradeInformation upgrade = utils.GetClientUpgradeAddress("3.1.9.0", "DEMO-0001-ACCT");

            Assert.Equal("3.2.0.0", upgrade.UpgradeVersion);
            Assert.Equal(new DateTime(2026, 11, 30), upgrade.UpgradeDate);
            // A version with nothing newer gets an empty answer, which the proxy returns as null.
            Assert.Null(utils.GetClientUpgradeAddress("3.2.0.0", "DEMO-0001-ACCT"));
            Assert.Equal("3.1.4.0", utils.GetClientUpgradeAddressType("3.1.0.0", "DEMO-0001-ACCT", ClientVersionType.JAVA_LINUX).UpgradeVersion);
        }
    }

    // Finding a working host among addresses. The finder keeps what it found in static state,
    // so both cases sit in one class and hold whatever order they run in.
    public class HostFinderTests
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port. Stopping the listener leaves that port with nothing
        /// listening, so connections to it are refused.
        /// </summary>
        internal static int ClosedPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void WorkingServiceIsFoundPastADeadAddress()
        {
            // The dead address carries the larger Priority. Finding live therefore shows the
            // search passes over an address that refuses connections.
            SoapAddress[] addresses =
            {
                new SoapAddress { Name = "dead", Host = "127.0.0.1", Port = ClosedPort(), Priority = 10 },
                new SoapAddress { Name = "live", Host = Stubs.Url.Host, Port = Stubs.Url.Port, Priority = 5 }
            };

            var service = HostFinder.GetWorkingClientService(addresses);

            Assert.Equal("pong", service.IsHostRunning());
            // A new ClientService reports the address that the static search stored.
            Assert.Equal("live", new HostFinder().Address.Name);
            // With only a dead address, the search returns null rather than throwing.
            Assert.Null(HostFinder.GetWorkingClientService(new[] { addresses[0] }));
        }

        [Fact]
        public void OldHostAnswering404FromMonoWebServerIsNoticed()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    // One read takes the request before answering; its content is not checked.
                    stream.Read(new byte[65536], 0, 65536);
                    // A 404 whose Server header names Mono.WebServer2 is what the finder must
                    // treat as an old host.
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nServer: Mono.WebServer2/0.4.0.0 Unix\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(answer, 0, answer.Length);
                }
            }) { IsBackground = true }.Start();

            // The result is ignored. FoundNewHost may be set after this call returns, so the loop
            // below polls it up to 50 times at 100 ms, five seconds in all.
            HostFinder.GetWorkingClientService(new[] { new SoapAddress { Name = "old", Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port } });

            for (int i = 0; i < 50 && !HostFinder.FoundNewHost; i++)
                Thread.Sleep(100);
            listener.Stop();
            Assert.True(HostFinder.FoundNewHost);
            // A later successful search clears FoundNewHost again, so the flag reflects only the
            // latest search.
            Assert.NotNull(HostFinder.GetWorkingClientService(new[] { new SoapAddress { Name = "live", Host = Stubs.Url.Host, Port = Stubs.Url.Port } }));
            Assert.False(HostFinder.FoundNewHost);
        }
    }

    // The host's session API. Client is one instance for the process, so its cases run in order
    // in one class.
    public class HostSessionTests
    {
        /// <summary>
        /// Client.Instance is the one shared client, so each case authenticates again instead of
        /// relying on another case.
        /// </summary>
        private readonly Client client = Client.Instance;

        [Fact]
        public void SessionIsRequestedCheckedAndReleased()
        {
            client.Authenticate(new UserInfo { User = "alice", Password = "wonderland" }, Stubs.Address);

            Assert.True(client.IsProductKeyValid("DEMO-0001-ACCT"));
            Assert.False(client.IsProductKeyValid("NO-SUCH-KEY"));
            GuestInfo guest = client.RequestProduct("DEMO-0001-ACCT");
            Assert.Equal(GuestState.SESSION_RESERVED, guest.State);
            Assert.Equal("accounts.exe", client.CheckSession(guest.GuestID).AppHandle);
            client.ReleaseSession(guest.GuestID);
            // Once released, the session is gone: CheckSession throws NullReferenceException and a
            // second release throws InvalidOperationException.
            Assert.Throws<NullReferenceException>(() => client.CheckSession(guest.GuestID));
            Assert.Throws<InvalidOperationException>(() => client.ReleaseSession(guest.GuestID));
        }

        [Fact]
        public void VirtualMachineIsStartedByKeyOrApplicationName()
        {
            client.Authenticate(new UserInfo { User = "alice", Password = "wonderland" }, Stubs.Address);

            Assert.Equal(GuestState.BOOTING, client.StartVmByProductKey("DEMO-0002-DRAW").State);
            Assert.Equal("draw.exe", client.StartVmByAppName("Drawing").AppHandle);
            // An unknown application name surfaces as NullReferenceException rather than a named
            // error.
            Assert.Throws<NullReferenceException>(() => client.StartVmByAppName("No such application"));
        }

        [Fact]
        public void WrongLoginIsRefusedAndSoAreCallsWithoutOne()
        {
            Assert.Throws<UnauthorizedAccessException>(() =>
                client.Authenticate(new UserInfo { User = "alice", Password = "guess" }, Stubs.Address));

            // A refused login leaves Authenticated false whichever case ran before, so
            // RequestProduct then fails with NullReferenceException.
            Assert.False(client.Authenticated);
            Assert.Throws<NullReferenceException>(() => client.RequestProduct("DEMO-0001-ACCT"));
        }
    }
}
