/*
 * Asks the update server for a JSON manifest {"version","url","notes"} and compares its version
 * with the running one. The manifest address comes from ZALRIBEX_UPDATE_URL when that variable is
 * set; the built-in default is a placeholder, as the real server's address is not known. Every
 * failure is returned in Error, so CheckAsync never throws.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalriBex
{
    /// <summary>更新检查结果。</summary>
    public class UpdateInfo
    {
        public string Error { get; set; } = "";
        public bool HasUpdate { get; set; }
        public string Latest { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Url { get; set; } = "";
    }

    /// <summary>在线检查新版本。</summary>
    public static class Updater
    {
        public const string DefaultManifestUrl = "https://updates.example/zalribex/latest.json";

        public static async Task<UpdateInfo> CheckAsync(string currentVersion)
        {
            var url = Environment.GetEnvironmentVariable("ZALRIBEX_UPDATE_URL");
            if (string.IsNullOrWhiteSpace(url)) url = DefaultManifestUrl;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var json = await http.GetStringAsync(url);
                var root = JsonDocument.Parse(json).RootElement;
                string Field(string name) => root.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
                var latest = Field("version");
                return new UpdateInfo
                {
                    HasUpdate = Version.Parse(latest) > Version.Parse(currentVersion),
                    Latest = latest,
                    Url = Field("url"),
                    Notes = Field("notes")
                };
            }
            catch (Exception ex)
            {
                return new UpdateInfo { Error = ex.Message };
            }
        }
    }
}
