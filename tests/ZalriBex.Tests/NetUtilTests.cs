using System;
using System.Linq;
using Xunit;

namespace ZalriBex.Tests
{
    public class NetUtilTests
    {
        [Fact]
        public void LocalSubnetsHoldTheirOwnAddressAndNoLoopback()
        {
            foreach (var s in NetUtil.GetLocalSubnets())
            {
                var parts = s.Cidr.Split('/');
                var prefix = int.Parse(parts[1]);
                var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
                Assert.Equal(NetUtil.ToUInt(parts[0]), NetUtil.ToUInt(s.LocalIp) & mask);
                Assert.False(s.LocalIp.StartsWith("127."));
            }
        }

        [Fact]
        public void CidrRules()
        {
            // A /30 leaves out its network and broadcast addresses.
            Assert.Equal(new[] { "10.1.2.5", "10.1.2.6" }, NetUtil.ParseCidr("10.1.2.7/30", 1024, out var total));
            Assert.Equal(2, total);
            // A bare address is one host.
            Assert.Equal(new[] { "10.1.2.3" }, NetUtil.ParseCidr(" 10.1.2.3 ", 1024, out total));
            Assert.Equal(1, total);
            // A large range is cut at the limit, and its whole size reported.
            var hosts = NetUtil.ParseCidr("10.0.0.0/8", 1024, out total);
            Assert.Equal(1024, hosts.Count);
            Assert.Equal(("10.0.0.1", "10.0.4.0"), (hosts[0], hosts[1023]));
            Assert.Equal(16777214, total);

            foreach (var bad in new[] { "192.168.1.0/33", "abc", "1.2.3/24", "", "1.2.3.256", "1.2.3.4/x" })
                Assert.Contains("网段格式错误", Assert.Throws<ArgumentException>(() => NetUtil.ParseCidr(bad, 1024, out _)).Message);
        }

        [Fact]
        public void ArpTextInWindowsAndLinuxForms()
        {
            var windows = "\r\n接口: 192.168.1.10 --- 0x5\r\n  Internet 地址         物理地址              类型\r\n" +
                          "  192.168.1.64          a4-14-37-aa-bb-cc     动态\r\n  192.168.1.255         ff-ff-ff-ff-ff-ff     静态\r\n";
            var linux = "? (192.168.1.65) at a4:14:37:aa:bb:dd [ether] on eth0\n? (192.168.1.66) at <incomplete> on eth0\n";
            var table = NetUtil.ParseArp(windows + linux);
            Assert.Equal("A4-14-37-AA-BB-CC", table["192.168.1.64"]);
            Assert.Equal("A4-14-37-AA-BB-DD", table["192.168.1.65"]);
            Assert.False(table.ContainsKey("192.168.1.10"));
            Assert.False(table.ContainsKey("192.168.1.66"));
        }
    }
}
