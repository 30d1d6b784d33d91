/*
 * Holds the plain data passed between the scanner, the window and export. DeviceInfo raises
 * PropertyChanged only when a value actually changes, so bound grid cells refresh field by field,
 * and Clone returns a separate object with all thirteen properties copied. SubnetInfo's ToString
 * supplies the dropdown text, ScanOptions carries one scan's inputs and defaults, ScanSnapshot
 * carries one progress report, and LogLine stamps its time when it is created.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalriBex
{
    /// <summary>扫描到的一台设备。UI 通过绑定刷新，因此实现属性变更通知。</summary>
    public class DeviceInfo : INotifyPropertyChanged
    {
        private string _ip = "";
        /// <summary>
        /// New devices start as 未知设备 and as non-security. Every string starts empty rather than
        /// null, which the window's Contains-based counting relies on.
        /// </summary>
        private string _deviceType = "未知设备";
        private string _vendor = "";
        private string _model = "";
        private string _firmware = "";
        private string _serial = "";
        private string _mac = "";
        private string _ports = "";
        private string _rtsp = "";
        private string _sources = "";
        private string _webTitle = "";
        private string _note = "";
        private bool _isSecurity = false;

        public string Ip { get => _ip; set => Set(ref _ip, value); }
        public string DeviceType { get => _deviceType; set => Set(ref _deviceType, value); }
        public string Vendor { get => _vendor; set => Set(ref _vendor, value); }
        public string Model { get => _model; set => Set(ref _model, value); }
        public string Firmware { get => _firmware; set => Set(ref _firmware, value); }
        public string Serial { get => _serial; set => Set(ref _serial, value); }
        public string Mac { get => _mac; set => Set(ref _mac, value); }
        public string Ports { get => _ports; set => Set(ref _ports, value); }
        public string Rtsp { get => _rtsp; set => Set(ref _rtsp, value); }
        public string Sources { get => _sources; set => Set(ref _sources, value); }
        public string WebTitle { get => _webTitle; set => Set(ref _webTitle, value); }
        public string Note { get => _note; set => Set(ref _note, value); }
        public bool IsSecurity { get => _isSecurity; set => Set(ref _isSecurity, value); }

        /// <summary>
        /// Every property must be listed here; a property added to the class but not here would be
        /// left at its default in copies.
        /// </summary>
        public DeviceInfo Clone()
        {
            return new DeviceInfo
            {
                Ip = Ip, DeviceType = DeviceType, Vendor = Vendor, Model = Model,
                Firmware = Firmware, Serial = Serial, Mac = Mac, Ports = Ports,
                Rtsp = Rtsp, Sources = Sources, WebTitle = WebTitle, Note = Note,
                IsSecurity = IsSecurity
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Equal values return early with no event, so assigning the same text again does not
            // refresh the grid.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>本机局域网网段（展示在下拉框中）。</summary>
    public class SubnetInfo
    {
        public string InterfaceName { get; set; } = "";
        public string Cidr { get; set; } = "";
        public string LocalIp { get; set; } = "";
        public int HostCount { get; set; }
        /// <summary>
        /// Dropdown text: the CIDR, four spaces, then the interface name and local IP in brackets.
        /// </summary>
        public override string ToString() => $"{Cidr}    [{InterfaceName} / 本机 {LocalIp}]";
    }

    /// <summary>扫描参数。</summary>
    public class ScanOptions
    {
        public string Cidr { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        /// <summary>
        /// The window always sets this from the checkbox, so the true default applies only to other
        /// callers.
        /// </summary>
        public bool IncludeNonSecurity { get; set; } = true;
        /// <summary>
        /// The window never sets PortTimeoutMs or MaxHosts, so its scans use 600 ms and 1024 as
        /// given here.
        /// </summary>
        public int PortTimeoutMs { get; set; } = 600;
        public int MaxHosts { get; set; } = 1024;
    }

    /// <summary>扫描过程中传递给 UI 的快照。</summary>
    public class ScanSnapshot
    {
        public int Percent { get; set; }
        /// <summary>
        /// Starts as an empty list, so SyncDevices can iterate it without a null check.
        /// </summary>
        public List<DeviceInfo> Devices { get; set; } = new List<DeviceInfo>();
        public string Stage { get; set; } = "";
    }

    /// <summary>日志条目（按时间戳展示）。</summary>
    public class LogLine
    {
        /// <summary>
        /// Fixed in 24-hour HH:mm:ss when the entry is constructed, not when it is displayed.
        /// </summary>
        public string Time { get; set; } = System.DateTime.Now.ToString("HH:mm:ss");
        public string Text { get; set; } = "";
        public override string ToString() => "[" + Time + "] " + Text;
    }
}
