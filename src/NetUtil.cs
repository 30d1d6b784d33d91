/*
 * Network helpers for the window and the scanner, free of any WPF type. GetLocalSubnets lists the
 * IPv4 networks of the interfaces that are up, for the subnet picker. ParseCidr turns a range into
 * host addresses in ascending order, cut at the caller's limit. GetArpTable runs `arp -a` and reads
 * IP to MAC pairs from the Windows or the Linux form of its output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ZalriBex
{
    /// <summary>网络工具：本机网段、CIDR 解析、ARP 表读取。</summary>
    public static class NetUtil
    {
        /// <summary>本机处于启用状态的网卡上的 IPv4 网段（不含回环与 169.254.x.x）。</summary>
        public static List<SubnetInfo> GetLocalSubnets()
        {
            var result = new List<SubnetInfo>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var ip = ToUInt(ua.Address.ToString());
                    if ((ip >> 24) == 127 || (ip >> 16) == 0xA9FE) continue;
                    var mask = ToUInt(ua.IPv4Mask.ToString());
                    int prefix = 0;
                    for (var m = mask; (m & 0x80000000) != 0; m <<= 1) prefix++;
                    var cidr = ToIp(ip & mask) + "/" + prefix;
                    if (result.Any(s => s.Cidr == cidr)) continue;
                    ParseCidr(cidr, 0, out var hostCount);
                    result.Add(new SubnetInfo
                    {
                        InterfaceName = nic.Name,
                        Cidr = cidr,
                        LocalIp = ua.Address.ToString(),
                        HostCount = (int)Math.Min(int.MaxValue, hostCount)
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// 解析 "a.b.c.d/p" 或单个地址，按升序返回至多 limit 个主机地址；total 为整个网段的主机数。
        /// </summary>
        public static List<string> ParseCidr(string text, int limit, out long total)
        {
            var parts = (text ?? "").Trim().Split('/');
            int prefix = 32;
            if (parts.Length > 2 || !TryParseIp(parts[0], out var ip) ||
                (parts.Length == 2 && (!int.TryParse(parts[1], out prefix) || prefix < 0 || prefix > 32)))
                throw new ArgumentException("网段格式错误：" + text);

            var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            long first = ip & mask, last = first + (1L << (32 - prefix)) - 1;
            // Network and broadcast addresses are not hosts, except in /31 and /32.
            if (prefix <= 30) { first++; last--; }
            total = last - first + 1;
            var hosts = new List<string>();
            for (long a = first; a <= last && hosts.Count < limit; a++) hosts.Add(ToIp((uint)a));
            return hosts;
        }

        /// <summary>运行 arp -a 读取本机 ARP 表（IP → MAC）；无法运行时返回空表。</summary>
        public static Dictionary<string, string> GetArpTable()
        {
            try
            {
                var psi = new ProcessStartInfo("arp", "-a") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using var proc = Process.Start(psi);
                var text = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(3000);
                return ParseArp(text);
            }
            catch (Exception)
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// 解析 arp -a 的输出，支持 Windows（"192.168.1.64  a4-14-37-aa-bb-cc  动态"）与
        /// Linux（"? (192.168.1.64) at a4:14:37:aa:bb:cc [ether] on eth0"）两种格式。
        /// </summary>
        public static Dictionary<string, string> ParseArp(string text)
        {
            var table = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(text ?? "", @"^\D*?(\d{1,3}(?:\.\d{1,3}){3})\)?\s+(?:at\s+)?([0-9A-Fa-f]{2}(?:[-:][0-9A-Fa-f]{2}){5})\b", RegexOptions.Multiline))
                table[m.Groups[1].Value] = m.Groups[2].Value.ToUpperInvariant().Replace(':', '-');
            return table;
        }

        /// <summary>点分 IPv4 地址转为整数，便于排序与计算。</summary>
        public static uint ToUInt(string ip) => TryParseIp(ip, out var v) ? v : 0;

        private static string ToIp(uint v) => $"{v >> 24}.{(v >> 16) & 255}.{(v >> 8) & 255}.{v & 255}";

        private static bool TryParseIp(string text, out uint value)
        {
            value = 0;
            var octets = text.Split('.');
            if (octets.Length != 4) return false;
            foreach (var o in octets)
            {
                if (!byte.TryParse(o, out var b)) return false;
                value = (value << 8) | b;
            }
            return true;
        }
    }
}
