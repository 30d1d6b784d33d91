/*
 * Finds an ffmpeg executable for live preview and caches its path for the rest of the process,
 * reporting each step through the optional logger. A copy beside the program, or in its ffmpeg
 * subfolder, is used first. Otherwise the gzip-compressed resource embedded in the assembly is
 * unpacked under the user's local application data folder. A null return means preview cannot run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace ZalriBex
{
    /// <summary>
    /// 播放内核（ffmpeg）提供器：外置优先，否则自动释放内嵌的便携版。
    /// 用户无需安装任何解码器或播放插件。
    /// </summary>
    public static class FfmpegProvider
    {
        /// <summary>
        /// Serializes callers within the process, so two threads never unpack into the same target
        /// file at once.
        /// </summary>
        private static readonly object _lock = new object();
        private static string _cached;

        public static string EnsureFfmpeg(Action<string> log = null)
        {
            lock (_lock)
            {
                // A cached path is reused only while the file still exists; if the file is
                // deleted, the next call searches through both steps again.
                if (_cached != null && File.Exists(_cached)) return _cached;

                // 1) 程序同目录/ffmpeg 子目录（用户可自行替换升级）
                var baseDir = AppContext.BaseDirectory;
                foreach (var cand in new[] { Path.Combine(baseDir, "ffmpeg.exe"), Path.Combine(baseDir, "ffmpeg", "ffmpeg.exe") })
                {
                    if (File.Exists(cand)) { _cached = cand; log?.Invoke("使用本地播放内核：" + cand); return cand; }
                }

                // 2) 内嵌资源释放到 %LocalAppData%
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalriBex", "bin");
                Directory.CreateDirectory(dir);
                var target = Path.Combine(dir, "ffmpeg.exe");
                try
                {
                    // An existing copy shorter than 20,000,000 bytes is overwritten by a fresh
                    // extraction; a larger one is reused as it is.
                    if (!File.Exists(target) || new FileInfo(target).Length < 20_000_000)
                    {
                        var asm = Assembly.GetExecutingAssembly();
                        var res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("ffmpeg_win64.exe.gz", StringComparison.OrdinalIgnoreCase));
                        // Returns without caching, so a later call searches again.
                        if (res == null) { log?.Invoke("未找到内置播放内核资源（ffmpeg），实时预览不可用"); return null; }
                        // Unpacked beside the target first and moved into place only when complete,
                        // so an interrupted extraction never leaves a partial ffmpeg.exe.
                        var tmp = target + ".tmp";
                        using (var gz = new GZipStream(asm.GetManifestResourceStream(res), CompressionMode.Decompress))
                        using (var fs = File.Create(tmp))
                            gz.CopyTo(fs);
                        File.Move(tmp, target, true);
                        log?.Invoke("播放内核已释放：" + target);
                    }
                    _cached = target;
                    return target;
                }
                catch (Exception ex)
                {
                    // Any I/O or decompression error also returns null and leaves _cached unset.
                    log?.Invoke("播放内核释放失败：" + ex.Message);
                    return null;
                }
            }
        }
    }
}
