/*
 * Checks NICUtil on Linux by reading this machine's adapters and by capturing the arguments passed
 * to changeip.sh. LastChangeIpCall deletes changeip.log, runs the setter and expects exactly one
 * logged line, which holds the flags of that call. Static settings map to -h, -i, -s, -g and one
 * -D per DNS entry, while DHCP maps to -h and -d. Two NICs built with the same settings are equal,
 * and a different DNS server makes them unequal.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Zaldenor.Common.Utils;
using Xunit;

namespace SelsaNix.Tests
{
    // Network adapters on Linux, read through a classic ifconfig and set through
    // $ZALDENOR_DIR/host/changeip.sh, which tests/run.sh points at the stand-in in stubs/.
    public class NICUtilTests
    {
        private static string LastChangeIpCall(Action set)
        {
            string log = Path.Combine(Environment.GetEnvironmentVariable("ZALDENOR_DIR"), "host", "changeip.log");
            // Deleting the log first means the single line read afterwards comes from this call
            // alone; Single throws if the script logged no lines or several.
            File.Delete(log);
            set();
            return File.ReadAllLines(log).Single();
        }

        [Fact]
        public void AdaptersOfThisMachineAreRead()
        {
            NIC[] nics = NICUtil.GetNICs();

            NIC loopback = nics.Single(n => n.AdapterName == "lo");
            Assert.Equal("127.0.0.1", loopback.IPAddress);
            Assert.Equal("255.0.0.0", loopback.Subnet);
            // Each adapter that is up, is not loopback and has an IPv4 address must appear under
            // the same name, with that address and DHCP true.
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()
                .Where(a => a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                string address = adapter.GetIPProperties().UnicastAddresses
                    .Select(u => u.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).FirstOrDefault();
                // Adapters with no IPv4 address are skipped.
                if (address == null)
                    continue;
                NIC nic = nics.Single(n => n.AdapterName == adapter.Name);
                Assert.Equal(address, nic.IPAddress);
                Assert.True(nic.DHCP);
            }
        }

        [Fact]
        public void StaticSettingsArePassedAsFlagsWithQuotesAndSpacesStripped()
        {
            NIC nic = new NIC
            {
                AdapterName = "eth1", DHCP = false, IPAddress = "10.1.2.3\" -d", Subnet = "255.255.255.0",
                Gateway = "10.1.2.1", DNS = new[] { "10.1.2.53", "\"9.9.9.9\"", "" }
            };

            Assert.Equal("-h eth1 -i 10.1.2.3-d -s 255.255.255.0 -g 10.1.2.1 -D 10.1.2.53 -D 9.9.9.9",
                LastChangeIpCall(() => NICUtil.setNICInformation(nic)));
        }

        [Fact]
        public void AdaptersWithTheSameSettingsAreEqual()
        {
            Func<string, NIC> nic = dns => new NIC
            {
                AdapterName = "eth1", DHCP = false, IPAddress = "10.1.2.3", Subnet = "255.255.255.0", Gateway = "10.1.2.1", DNS = new[] { dns }
            };

            Assert.True(nic("10.1.2.53").Equals(nic("10.1.2.53")));
            // A difference in one DNS server is enough to make two adapters unequal.
            Assert.False(nic("10.1.2.53").Equals(nic("10.1.2.54")));
        }

        [Fact]
        public void DhcpAdapterIsPassedAsDhcp()
        {
            NIC nic = new NIC { AdapterName = "eth1", DHCP = true };

            // With DHCP true, only the adapter name and -d are passed, and no address fields are
            // sent.
            Assert.Equal("-h eth1 -d", LastChangeIpCall(() => NICUtil.setNICInformation(nic)));
        }
    }
}
