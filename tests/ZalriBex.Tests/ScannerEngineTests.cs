/*
 * Runs the scanner engine end to end against two loopback stub hosts and checks the devices it
 * reports. xUnit builds the Hosts fixture once for the class and disposes it after the last test,
 * so the stubs keep listening across all the scans. Each test goes through Scan, which collects
 * every progress snapshot and log line and returns the final snapshot with the log. The tests
 * cover camera identification, the notes left when the camera rejects the account, the
 * non-security filter, the host cap and the two ways a scan ends early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZalriBex.Stubs;

namespace ZalriBex.Tests
{
    /// <summary>Scans 127.0.0.8/29 only: the camera stand-in on 127.0.0.9, a plain web host on 127.0.0.10.</summary>
    public class ScannerEngineTests : IClassFixture<ScannerEngineTests.Hosts>
    {
        /// <summary>
        /// Creating this starts both stubs; the second is built with camera: false, so it answers
        /// only as a plain web host.
        /// </summary>
        public sealed class Hosts : IDisposable
        {
            private readonly FakeCamera _camera = new FakeCamera("127.0.0.9");
            private readonly FakeCamera _pc = new FakeCamera("127.0.0.10", camera: false);
            public void Dispose() { _camera.Dispose(); _pc.Dispose(); }
        }

        /// <summary>
        /// The lock guards the list in case the engine reports from more than one thread; Scan
        /// reads it only after RunAsync has finished.
        /// </summary>
        private sealed class Recorder : IProgress<ScanSnapshot>
        {
            public readonly List<ScanSnapshot> Reports = new List<ScanSnapshot>();
            public void Report(ScanSnapshot value) { lock (Reports) Reports.Add(value); }
        }

        /// <summary>
        /// Taking the fixture as a parameter makes xUnit start the stub hosts before any test in
        /// this class runs.
        /// </summary>
        public ScannerEngineTests(Hosts hosts) { }

        private static async Task<(ScanSnapshot Last, List<string> Log)> Scan(ScanOptions options, CancellationToken ct = default)
        {
            var progress = new Recorder();
            var log = new List<string>();
            await new ScannerEngine(options, progress, m => { lock (log) log.Add(m); }).RunAsync(ct);
            // Last() throws if nothing was reported, so a completed scan must report at least
            // once.
            return (progress.Reports.Last(), log);
        }

        [Fact]
        public async Task ScanWithAccountIdentifiesTheCamera()
        {
            // IncludeNonSecurity = false filters out the plain host on .10, which is why exactly
            // one device is expected.
            var (last, log) = await Scan(new ScanOptions { Cidr = "127.0.0.8/29", Username = "admin", Password = "cam12345", IncludeNonSecurity = false });
            Assert.Equal(100, last.Percent);
            var cam = Assert.Single(last.Devices);
            Assert.Equal(("127.0.0.9", "网络摄像机", FakeCamera.Manufacturer, FakeCamera.Model, FakeCamera.Firmware, FakeCamera.Serial),
                         (cam.Ip, cam.DeviceType, cam.Vendor, cam.Model, cam.Firmware, cam.Serial));
            // The correct account fills in Model and Serial, and Note stays empty.
            Assert.Equal(("80,554", "HTTP,ONVIF,RTSP", "Web Camera", ""), (cam.Ports, cam.Sources, cam.WebTitle, cam.Note));
            Assert.Equal("rtsp://127.0.0.9:554/Streaming/Channels/101", cam.Rtsp);
            Assert.Contains(log, l => l.Contains("127.0.0.8/29") && l.Contains("6"));
        }

        [Theory]
        [InlineData("", "", "填写账号密码后可读取型号与序列号")]
        [InlineData("admin", "wrong", "账号或密码错误")]
        public async Task OnvifWithoutTheRightAccountLeavesANote(string user, string password, string note)
        {
            // A bare address with no prefix is accepted as a range of one host.
            var (last, _) = await Scan(new ScanOptions { Cidr = "127.0.0.9", Username = user, Password = password });
            var cam = Assert.Single(last.Devices);
            Assert.Equal((note, "", "网络摄像机", "HTTP,ONVIF,RTSP"), (cam.Note, cam.Serial, cam.DeviceType, cam.Sources));
        }

        [Fact]
        public async Task PlainWebHostShownOnlyWithNonSecurityDevices()
        {
            var (last, _) = await Scan(new ScanOptions { Cidr = "127.0.0.8/29", IncludeNonSecurity = true });
            // The devices are expected in address order, so the plain host comes second.
            Assert.Equal(new[] { "127.0.0.9", "127.0.0.10" }, last.Devices.Select(d => d.Ip));
            var pc = last.Devices[1];
            Assert.Equal(("未知设备", "HTTP", "Home Server", false), (pc.DeviceType, pc.Sources, pc.WebTitle, pc.IsSecurity));
        }

        [Fact]
        public async Task MaxHostsCutsTheRange()
        {
            // With MaxHosts = 1 only the first host, .9, is probed, so .10 is missing even though
            // non-security devices are included.
            var (last, log) = await Scan(new ScanOptions { Cidr = "127.0.0.8/29", MaxHosts = 1, IncludeNonSecurity = true });
            Assert.Equal("127.0.0.9", Assert.Single(last.Devices).Ip);
            Assert.Contains(log, l => l.Contains("上限"));
        }

        [Fact]
        public async Task BadRangeAndCancellationEndTheScan()
        {
            await Assert.ThrowsAsync<ArgumentException>(() => Scan(new ScanOptions { Cidr = "127.0.0.8/33" }));
            // The token is already cancelled, so the scan must stop with a cancellation exception.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Scan(new ScanOptions { Cidr = "127.0.0.8/29" }, new CancellationToken(true)));
        }
    }
}
