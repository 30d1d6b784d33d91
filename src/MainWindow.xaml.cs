/*
 * Drives the main window: it loads local subnets into the picker, runs one scan at a time on a
 * background task and mirrors its progress into the grid, counters and log. A scan builds
 * ScanOptions from the input boxes and hands them to ScannerEngine along with a Progress callback
 * and a log delegate. The Stop button cancels through the shared CancellationTokenSource, while
 * _running and the Scan/Stop button states hold off a second scan until the first ends. Selected
 * rows feed preview, browser launch, IP copying and CSV export, and a separate button asks Updater
 * about newer versions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace ZalriBex
{
    public partial class MainWindow : Window
    {
        /// <summary>当前版本号（关于与更新检查均读取此处）。</summary>
        public const string AppVersion = "1.1.0";

        /// <summary>
        /// Item source of the grid; it is rebuilt wholesale from each snapshot rather than edited
        /// row by row.
        /// </summary>
        private readonly ObservableCollection<DeviceInfo> _devices = new ObservableCollection<DeviceInfo>();
        private readonly ObservableCollection<LogLine> _logs = new ObservableCollection<LogLine>();
        /// <summary>
        /// Exists only while a scan runs: it is created per scan and disposed and nulled in the
        /// finally block.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set on the UI thread before the first await, so a quick second click returns at the
        /// guard instead of starting a parallel scan.
        /// </summary>
        private bool _running;
        private List<SubnetInfo> _subnets = new List<SubnetInfo>();

        public MainWindow()
        {
            InitializeComponent();
            ResultGrid.ItemsSource = _devices;
            LogList.ItemsSource = _logs;
            VersionText.Text = "v" + AppVersion;
            LoadSubnets();
            AddLog("程序就绪：选择网段后点击「一键扫描」。如已知设备账号密码，填入后可直接读取型号与序列号。");
        }

        /// <summary>
        /// Replaces the list and selects the first entry. An empty list leaves nothing selected, so
        /// a scan then shows the no-subnet message unless a custom range is typed.
        /// </summary>
        private void LoadSubnets()
        {
            _subnets = NetUtil.GetLocalSubnets();
            SubnetCombo.ItemsSource = _subnets;
            if (_subnets.Count > 0)
            {
                SubnetCombo.SelectedIndex = 0;
                AddLog($"检测到 {_subnets.Count} 个网段，默认选择 {_subnets[0].Cidr}");
            }
            else
            {
                AddLog("未检测到可用的局域网网段，请确认网络连接");
            }
        }

        private void RefreshSubnetButton_Click(object sender, RoutedEventArgs e) => LoadSubnets();

        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;

            string cidr;
            // A non-blank custom range takes priority over the dropdown; it is trimmed but not
            // checked for format here.
            if (CidrBox.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(CidrBox.Text))
            {
                cidr = CidrBox.Text.Trim();
            }
            else if (SubnetCombo.SelectedItem is SubnetInfo sel)
            {
                cidr = sel.Cidr;
            }
            else
            {
                MessageBox.Show("没有可扫描的网段，请检查网络连接。", "CallaRia 安防设备扫描器");
                return;
            }

            // The username is trimmed, but the password is passed exactly as typed, so leading and
            // trailing spaces are kept.
            var options = new ScanOptions
            {
                Cidr = cidr,
                Username = UserBox.Text.Trim(),
                Password = PassBox.Text,
                IncludeNonSecurity = ShowAllCheck.IsChecked == true
            };

            // Clearing first makes the counters read zero until the first snapshot arrives.
            _devices.Clear();
            UpdateCounters();
            _running = true;
            ScanButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            ScanProgress.Value = 0;
            StageText.Text = "正在扫描…";
            AddLog("===== 开始扫描 " + cidr + " =====");

            _cts = new CancellationTokenSource();
            // Progress<T> is created on the UI thread and posts each report back to it, so this
            // lambda can set controls directly.
            var progress = new Progress<ScanSnapshot>(snap =>
            {
                ScanProgress.Value = snap.Percent;
                StageText.Text = snap.Stage;
                SyncDevices(snap.Devices);
            });
            // The engine may log from worker threads; BeginInvoke queues the line onto the UI
            // thread without making the scan wait for it.
            var logCb = new Action<string>(msg => Dispatcher.BeginInvoke(new Action(() => AddLog(msg))));

            var engine = new ScannerEngine(options, progress, logCb);
            try
            {
                // RunAsync runs on the thread pool. Cancellation surfaces here as
                // OperationCanceledException and is reported as a stop, not as an error.
                await Task.Run(() => engine.RunAsync(_cts.Token));
                StageText.Text = "扫描完成";
            }
            catch (OperationCanceledException)
            {
                StageText.Text = "已停止";
                AddLog("扫描已手动停止");
            }
            catch (Exception ex)
            {
                StageText.Text = "扫描异常";
                AddLog("扫描异常：" + ex.Message);
            }
            finally
            {
                // Runs on every exit path, restoring both buttons and dropping the token source so
                // the next click starts fresh.
                _running = false;
                ScanButton.IsEnabled = true;
                StopButton.IsEnabled = false;
                _cts?.Dispose();
                _cts = null;
            }
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // Only requests cancellation; the buttons and _running are restored by
            // ScanButton_Click's finally block once the engine returns.
            _cts?.Cancel();
            StopButton.IsEnabled = false;
            StageText.Text = "正在停止…";
        }

        /// <summary>把引擎推送的结果列表同步到表格。</summary>
        private void SyncDevices(List<DeviceInfo> items)
        {
            // The grid ends up holding exactly the snapshot's list, in its order, and the counters
            // are recomputed from it.
            _devices.Clear();
            foreach (var d in items) _devices.Add(d);
            UpdateCounters();
        }

        private void UpdateCounters()
        {
            int total = _devices.Count;
            // Counts by substring of DeviceType. A type naming both a camera and a recorder or
            // decoder counts in both tallies and can push others below zero, so Math.Max clamps
            // the shown value at zero.
            int cams = _devices.Count(d => d.DeviceType.Contains("摄像机"));
            int nvrs = _devices.Count(d => d.DeviceType.Contains("录像机") || d.DeviceType.Contains("解码器"));
            int others = total - cams - nvrs;
            TotalCountText.Text = total.ToString();
            CameraCountText.Text = cams.ToString();
            NvrCountText.Text = nvrs.ToString();
            OtherCountText.Text = Math.Max(0, others).ToString();
        }

        // ---------------- 表格交互 ----------------

        private void ResultGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Rows without an IP are ignored by both the browser path and the preview path.
            if (ResultGrid.SelectedItem is not DeviceInfo dev || string.IsNullOrEmpty(dev.Ip)) return;
            // Shift+双击在默认浏览器中打开
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                var url = BuildWebUrl(dev);
                // An empty URL means no known web port was listed, so nothing opens.
                if (string.IsNullOrEmpty(url)) return;
                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception ex) { AddLog("打开浏览器失败：" + ex.Message); }
                return;
            }
            // 普通双击：打开接入预览窗口
            OpenPreview(dev);
        }

        private void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            if (ResultGrid.SelectedItem is not DeviceInfo dev || string.IsNullOrEmpty(dev.Ip))
            {
                MessageBox.Show("请先在结果列表中选中一台设备。", "接入预览", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OpenPreview(dev);
        }

        private void OpenPreview(DeviceInfo dev)
        {
            if (dev.Ip == "__gateway__") return; // 占位行无通道信息
            try
            {
                // Credentials are read from the boxes when the window opens, not from the scan
                // options, so edits made after a scan take effect.
                var win = new PreviewWindow(dev, UserBox.Text.Trim(), PassBox.Text);
                win.Owner = this;
                AddLog($"打开 {dev.Ip} 接入预览");
                // ShowDialog blocks until the preview closes, so the closing log line is written
                // afterwards.
                win.ShowDialog();
                AddLog($"关闭 {dev.Ip} 接入预览");
            }
            catch (Exception ex)
            {
                AddLog("接入预览打开失败：" + ex.Message);
                MessageBox.Show("接入预览打开失败：" + ex.Message, "接入预览", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static string BuildWebUrl(DeviceInfo dev)
        {
            // 优先选取 Web 端口，否则给出任一 http/https 资源地址
            if (string.IsNullOrEmpty(dev.Ports)) return "";
            var ports = dev.Ports.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                 .Select(p => int.TryParse(p, out var v) ? v : 0)
                                 .Where(p => p > 0)
                                 .ToList();
            foreach (var httpPort in new[] { 80, 8000, 8080, 81 })
                if (ports.Contains(httpPort)) return $"http://{dev.Ip}:{httpPort}";
            foreach (var httpsPort in new[] { 443, 8443 })
                if (ports.Contains(httpsPort)) return $"https://{dev.Ip}:{httpsPort}";
            return "";
        }

        // ---------------- 导出 / 复制 ----------------

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_devices.Count == 0)
            {
                MessageBox.Show("当前没有扫描结果。", "CallaRia 安防设备扫描器");
                return;
            }
            // One IP per line, in grid order.
            var text = string.Join(Environment.NewLine, _devices.Select(d => d.Ip));
            try
            {
                Clipboard.SetText(text);
                AddLog($"已复制 {_devices.Count} 个 IP 到剪贴板");
            }
            catch (Exception ex) { AddLog("复制失败：" + ex.Message); }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            if (_devices.Count == 0)
            {
                MessageBox.Show("当前没有扫描结果可导出。", "CallaRia 安防设备扫描器");
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "导出扫描结果",
                Filter = "CSV 文件|*.csv",
                FileName = $"安防设备扫描_{DateTime.Now:yyyyMMdd_HHmm}.csv"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                var sb = new StringBuilder();
                // The twelve header columns must stay in step with the field array below;
                // IsSecurity is written as 是 or 否.
                sb.AppendLine("IP地址,设备类型,厂商,型号,固件版本,序列号,MAC地址,开放端口,识别依据,Web标题,是否安防设备,备注");
                foreach (var d in _devices)
                {
                    sb.AppendLine(string.Join(",", new[]
                    {
                        Csv(d.Ip), Csv(d.DeviceType), Csv(d.Vendor), Csv(d.Model), Csv(d.Firmware),
                        Csv(d.Serial), Csv(d.Mac), Csv(d.Ports), Csv(d.Sources), Csv(d.WebTitle),
                        Csv(d.IsSecurity ? "是" : "否"), Csv(d.Note)
                    }));
                }
                // Writes a byte-order mark, which lets spreadsheet programs recognise the text as
                // UTF-8.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                AddLog("已导出：" + dlg.FileName);
                if (MessageBox.Show("导出成功，是否打开所在文件夹？", "CallaRia 安防设备扫描器", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // explorer.exe with /select opens the folder with the exported file
                    // highlighted; the path is quoted in case it contains spaces.
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + dlg.FileName + "\"") { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "CallaRia 安防设备扫描器");
            }
        }

        /// <summary>
        /// Quotes a field only when it contains a comma, a quote or a newline, doubling any inner
        /// quotes: a"b,c becomes "a""b,c". A null value becomes an empty field.
        /// </summary>
        private static string Csv(string value)
        {
            var s = value ?? "";
            if (s.Contains(',') || s.Contains('"') || s.Contains('\n'))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        // ---------------- 检查更新 ----------------

        private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled during the request and is re-enabled in finally, including
            // on the early return after an error.
            CheckUpdateButton.IsEnabled = false;
            try
            {
                var info = await Updater.CheckAsync(AppVersion);
                // An Error string takes precedence; HasUpdate is read only when Error is empty.
                if (!string.IsNullOrEmpty(info.Error))
                {
                    AddLog("检查更新失败：" + info.Error);
                    MessageBox.Show("无法连接更新服务器，请稍后重试。", "检查更新");
                    return;
                }
                if (info.HasUpdate)
                {
                    var result = MessageBox.Show(
                        "发现新版本 " + info.Latest + "，是否前往下载页面？\n\n" + info.Notes,
                        "检查更新", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                        Process.Start(new ProcessStartInfo(info.Url) { UseShellExecute = true });
                }
                else
                {
                    MessageBox.Show("当前已是最新版本（v" + AppVersion + "）。", "检查更新");
                }
            }
            finally { CheckUpdateButton.IsEnabled = true; }
        }

        // ---------------- 日志 ----------------

        private void AddLog(string message)
        {
            // Keeps only the newest 200 entries by dropping from the front, then scrolls to the
            // last one.
            _logs.Add(new LogLine { Text = message });
            while (_logs.Count > 200) _logs.RemoveAt(0);
            // 自动滚动到末尾
            if (LogList.Items.Count > 0)
                LogList.ScrollIntoView(LogList.Items[_logs.Count - 1]);
        }
    }
}
