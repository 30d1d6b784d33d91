/*
 * Scans one range in two stages and reports snapshots for the window. The port stage connects to
 * each host on the common web, RTSP and recorder ports with bounded parallelism; every host with an
 * open port becomes a DeviceInfo. The identification stage reads the web page title and Server
 * header, asks ONVIF GetDeviceInformation (with a WS-Security digest when an account is given),
 * probes RTSP with OPTIONS, and fills the type, vendor and MAC address. A failure on one host is
 * logged and the scan goes on; cancellation ends RunAsync in OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ZalriBex
{
    /// <summary>扫描引擎：端口扫描 + 设备识别（HTTP / ONVIF / RTSP）。</summary>
    public class ScannerEngine
    {
        private static readonly int[] ScanPorts = { 80, 81, 443, 554, 8000, 8080, 8443, 37777 };
        private static readonly int[] WebPorts = { 80, 8080, 81, 8000 };

        /// <summary>
        /// Well-known makers: the text that names them in a Server header or title, the vendor shown,
        /// and the path of their main RTSP stream.
        /// </summary>
        private static readonly (string Key, string Vendor, string RtspPath)[] Makers =
        {
            ("hikvision", "Hikvision", "Streaming/Channels/101"),
            ("dahua", "Dahua", "cam/realmonitor?channel=1&subtype=0"),
            ("uniview", "Uniview", "media/video1"),
            ("axis", "Axis", "axis-media/media.amp"),
        };

        private readonly ScanOptions _options;
        private readonly IProgress<ScanSnapshot> _progress;
        private readonly Action<string> _log;
        private readonly List<DeviceInfo> _devices = new List<DeviceInfo>();
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

        public ScannerEngine(ScanOptions options, IProgress<ScanSnapshot> progress, Action<string> log)
        {
            _options = options;
            _progress = progress;
            _log = log ?? (_ => { });
        }

        public async Task RunAsync(CancellationToken ct)
        {
            var hosts = NetUtil.ParseCidr(_options.Cidr, _options.MaxHosts, out var total);
            if (total > hosts.Count)
                _log($"网段 {_options.Cidr} 共 {total} 个地址，超过上限 {_options.MaxHosts}，仅扫描前 {hosts.Count} 个");
            _log($"开始扫描 {_options.Cidr}，共 {hosts.Count} 个地址");

            // 1) 端口扫描
            int scanned = 0;
            var parallel = new ParallelOptions { MaxDegreeOfParallelism = 64, CancellationToken = ct };
            await Parallel.ForEachAsync(hosts, parallel, async (ip, token) =>
            {
                var checks = ScanPorts.Select(async p => await IsOpenAsync(ip, p, token) ? p : 0);
                var open = (await Task.WhenAll(checks)).Where(p => p > 0).ToList();
                if (open.Count > 0)
                    lock (_devices) _devices.Add(new DeviceInfo { Ip = ip, Ports = string.Join(",", open) });
                int n = Interlocked.Increment(ref scanned);
                Report(n * 60 / hosts.Count, $"端口扫描 {n}/{hosts.Count}");
            });

            // 2) 设备识别
            var arp = NetUtil.GetArpTable();
            List<DeviceInfo> found;
            lock (_devices) found = _devices.ToList();
            int identified = 0;
            await Parallel.ForEachAsync(found, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct }, async (dev, token) =>
            {
                try
                {
                    await IdentifyAsync(dev, token);
                    if (arp.TryGetValue(dev.Ip, out var mac)) dev.Mac = mac;
                    _log($"{dev.Ip} {dev.DeviceType} {dev.Vendor} {dev.Model} [{dev.Sources}]");
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    _log($"{dev.Ip} 识别失败：{ex.Message}");
                }
                int n = Interlocked.Increment(ref identified);
                Report(60 + n * 40 / found.Count, $"设备识别 {n}/{found.Count}");
            });

            var devices = Snapshot();
            _progress?.Report(new ScanSnapshot { Percent = 100, Stage = $"扫描完成，共发现 {devices.Count} 台设备", Devices = devices });
        }

        private void Report(int percent, string stage) =>
            _progress?.Report(new ScanSnapshot { Percent = percent, Stage = stage, Devices = Snapshot() });

        /// <summary>当前结果的副本，按 IP 排序；不显示非安防设备时只保留安防设备。</summary>
        private List<DeviceInfo> Snapshot()
        {
            lock (_devices)
                return _devices.Where(d => _options.IncludeNonSecurity || d.IsSecurity)
                               .OrderBy(d => NetUtil.ToUInt(d.Ip))
                               .Select(d => d.Clone()).ToList();
        }

        private async Task<bool> IsOpenAsync(string ip, int port, CancellationToken ct)
        {
            using var client = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(_options.PortTimeoutMs);
            try
            {
                await client.ConnectAsync(IPAddress.Parse(ip), port, timeout.Token);
                return true;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
            catch (SocketException) { return false; }
        }

        private async Task IdentifyAsync(DeviceInfo dev, CancellationToken ct)
        {
            var ports = dev.Ports.Split(',').Select(int.Parse).ToList();
            var sources = new List<string>();
            var webPort = WebPorts.FirstOrDefault(ports.Contains);
            var server = "";
            if (webPort > 0)
            {
                // HTTP：网页标题与 Server 头
                try
                {
                    using var resp = await _http.GetAsync($"http://{dev.Ip}:{webPort}/", ct);
                    server = string.Join(" ", resp.Headers.Server.Select(s => s.ToString()));
                    var html = await resp.Content.ReadAsStringAsync(ct);
                    var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (title.Success) dev.WebTitle = WebUtility.HtmlDecode(title.Groups[1].Value).Trim();
                    sources.Add("HTTP");
                }
                catch (Exception ex) when (!ct.IsCancellationRequested) { _log($"{dev.Ip} HTTP 无响应：{ex.Message}"); }

                // ONVIF：GetDeviceInformation
                if (await QueryOnvifAsync(dev, webPort, ct))
                {
                    sources.Add("ONVIF");
                    dev.IsSecurity = true;
                }
            }

            var maker = Makers.FirstOrDefault(m => (dev.Vendor + " " + server + " " + dev.WebTitle).Contains(m.Key, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(dev.Vendor) && maker.Vendor != null)
            {
                dev.Vendor = maker.Vendor;
                dev.IsSecurity = true;
            }

            if (ports.Contains(554) && await ProbeRtspAsync(dev.Ip, ct))
            {
                sources.Add("RTSP");
                dev.IsSecurity = true;
                dev.Rtsp = $"rtsp://{dev.Ip}:554/" + maker.RtspPath;
            }
            // 37777：录像机厂商私有协议端口
            if (ports.Contains(37777)) dev.IsSecurity = true;

            var name = dev.Model + " " + dev.WebTitle;
            if (Regex.IsMatch(name, "NVR|DVR|录像", RegexOptions.IgnoreCase)) dev.DeviceType = "网络录像机";
            else if (Regex.IsMatch(name, "解码|decoder", RegexOptions.IgnoreCase)) dev.DeviceType = "解码器";
            else if (dev.IsSecurity) dev.DeviceType = "网络摄像机";
            dev.Sources = string.Join(",", sources);
        }

        /// <summary>ONVIF 设备信息查询；返回该主机是否为 ONVIF 设备。</summary>
        private async Task<bool> QueryOnvifAsync(DeviceInfo dev, int port, CancellationToken ct)
        {
            var header = "";
            if (!string.IsNullOrEmpty(_options.Username))
            {
                var nonce = RandomNumberGenerator.GetBytes(16);
                var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                var digest = SHA1.HashData(nonce.Concat(Encoding.UTF8.GetBytes(created + _options.Password)).ToArray());
                header = "<s:Header><Security s:mustUnderstand=\"1\" xmlns=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\"><UsernameToken>" +
                         $"<Username>{SecurityElement.Escape(_options.Username)}</Username>" +
                         $"<Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest\">{Convert.ToBase64String(digest)}</Password>" +
                         $"<Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-soap-message-security-1.0#Base64Binary\">{Convert.ToBase64String(nonce)}</Nonce>" +
                         $"<Created xmlns=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\">{created}</Created>" +
                         "</UsernameToken></Security></s:Header>";
            }
            var body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\">" + header +
                       "<s:Body><GetDeviceInformation xmlns=\"http://www.onvif.org/ver10/device/wsdl\"/></s:Body></s:Envelope>";
            try
            {
                using var content = new StringContent(body, Encoding.UTF8, "application/soap+xml");
                using var resp = await _http.PostAsync($"http://{dev.Ip}:{port}/onvif/device_service", content, ct);
                var text = await resp.Content.ReadAsStringAsync(ct);
                XElement[] elements;
                try { elements = XDocument.Parse(text).Descendants().ToArray(); }
                catch (System.Xml.XmlException) { elements = Array.Empty<XElement>(); }
                string Value(string local) => elements.FirstOrDefault(e => e.Name.LocalName == local)?.Value.Trim() ?? "";

                if (elements.Any(e => e.Name.LocalName == "GetDeviceInformationResponse"))
                {
                    dev.Vendor = Value("Manufacturer");
                    dev.Model = Value("Model");
                    dev.Firmware = Value("FirmwareVersion");
                    dev.Serial = Value("SerialNumber");
                    return true;
                }
                if (elements.Any(e => e.Name.LocalName == "Fault") ||
                    resp.StatusCode == HttpStatusCode.BadRequest || resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    dev.Note = string.IsNullOrEmpty(_options.Username) ? "填写账号密码后可读取型号与序列号" : "账号或密码错误";
                    return true;
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested) { _log($"{dev.Ip} ONVIF 无响应：{ex.Message}"); }
            return false;
        }

        private async Task<bool> ProbeRtspAsync(string ip, CancellationToken ct)
        {
            using var client = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            try
            {
                await client.ConnectAsync(IPAddress.Parse(ip), 554, timeout.Token);
                var stream = client.GetStream();
                var request = Encoding.ASCII.GetBytes($"OPTIONS rtsp://{ip}:554/ RTSP/1.0\r\nCSeq: 1\r\n\r\n");
                await stream.WriteAsync(request, timeout.Token);
                var buf = new byte[512];
                int n = await stream.ReadAsync(buf, timeout.Token);
                return Encoding.ASCII.GetString(buf, 0, n).StartsWith("RTSP/1.0");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
            catch (Exception ex) when (ex is SocketException || ex is System.IO.IOException) { return false; }
        }
    }
}
