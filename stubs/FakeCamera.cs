/*
 * Stand-in for an IP camera, for the tests: not a real device. On one loopback address it serves
 * HTTP on port 80 (a page with a title and a Server header, and ONVIF GetDeviceInformation at
 * /onvif/device_service, which checks the WS-Security UsernameToken digest against its own account
 * and answers a SOAP fault otherwise) and RTSP on port 554 (answers OPTIONS, echoing CSeq). With
 * camera false it is a plain web host (a PC): no ONVIF and no RTSP.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ZalriBex.Stubs
{
    public sealed class FakeCamera : IDisposable
    {
        public const string Manufacturer = "HIKVISION", Model = "DS-2CD2T47G2-L", Firmware = "V5.7.3", Serial = "DS-2CD2T47G2-L20230101AACH123456789";
        private readonly string _user, _password;
        private readonly bool _camera;
        private readonly HttpListener _http = new HttpListener();
        private readonly TcpListener _rtsp;

        public FakeCamera(string ip, bool camera = true, string user = "admin", string password = "cam12345")
        {
            _camera = camera;
            _user = user;
            _password = password;
            _http.Prefixes.Add($"http://{ip}:80/");
            _http.Start();
            _ = ServeHttpAsync();
            if (!camera) return;
            _rtsp = new TcpListener(IPAddress.Parse(ip), 554);
            _rtsp.Start();
            _ = ServeRtspAsync();
        }

        private async Task ServeHttpAsync()
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); } catch (Exception) { return; }
                var resp = ctx.Response;
                string body;
                if (ctx.Request.Url.AbsolutePath == "/onvif/device_service" && _camera)
                {
                    var request = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    resp.ContentType = "application/soap+xml; charset=utf-8";
                    if (DigestMatches(request))
                        body = Envelope("<tds:GetDeviceInformationResponse xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\">" +
                            $"<tds:Manufacturer>{Manufacturer}</tds:Manufacturer><tds:Model>{Model}</tds:Model><tds:FirmwareVersion>{Firmware}</tds:FirmwareVersion>" +
                            $"<tds:SerialNumber>{Serial}</tds:SerialNumber><tds:HardwareId>88</tds:HardwareId></tds:GetDeviceInformationResponse>");
                    else
                    {
                        resp.StatusCode = 400;
                        body = Envelope("<s:Fault><s:Code><s:Value>s:Sender</s:Value></s:Code><s:Reason><s:Text xml:lang=\"en\">Sender not Authorized</s:Text></s:Reason></s:Fault>");
                    }
                }
                else if (ctx.Request.Url.AbsolutePath == "/")
                {
                    resp.Headers.Set("Server", _camera ? "App-webs/" : "Microsoft-IIS/10.0");
                    body = _camera ? "<html><head><title>Web Camera</title></head></html>" : "<html><head><title>Home Server</title></head></html>";
                }
                else
                {
                    resp.StatusCode = 404;
                    body = "";
                }
                var bytes = Encoding.UTF8.GetBytes(body);
                resp.OutputStream.Write(bytes);
                resp.Close();
            }
        }

        private static string Envelope(string inner) =>
            $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body>{inner}</s:Body></s:Envelope>";

        /// <summary>PasswordDigest = Base64(SHA1(nonce + created + password)), and the user must match.</summary>
        private bool DigestMatches(string request)
        {
            try
            {
                var elements = XDocument.Parse(request).Descendants().ToList();
                string Value(string local) => elements.FirstOrDefault(e => e.Name.LocalName == local)?.Value;
                if (Value("Username") != _user) return false;
                var nonce = Convert.FromBase64String(Value("Nonce"));
                var expected = SHA1.HashData(nonce.Concat(Encoding.UTF8.GetBytes(Value("Created") + _password)).ToArray());
                return Convert.ToBase64String(expected) == Value("Password");
            }
            catch (Exception) { return false; }
        }

        private async Task ServeRtspAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _rtsp.AcceptTcpClientAsync(); } catch (Exception) { return; }
                using (client)
                {
                    var stream = client.GetStream();
                    var buf = new byte[1024];
                    int n = await stream.ReadAsync(buf);
                    var request = Encoding.ASCII.GetString(buf, 0, n);
                    var cseq = Regex.Match(request, @"CSeq:\s*(\d+)").Groups[1].Value;
                    var reply = request.StartsWith("OPTIONS")
                        ? $"RTSP/1.0 200 OK\r\nCSeq: {cseq}\r\nPublic: OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN\r\n\r\n"
                        : $"RTSP/1.0 401 Unauthorized\r\nCSeq: {cseq}\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(reply));
                }
            }
        }

        public void Dispose()
        {
            _http.Close();
            _rtsp?.Stop();
        }
    }
}
