using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GarreTra.System
{
    /// <summary>
    /// The build numbers the server publishes: below MinVersion the app is expired, below
    /// VersionCode a newer one is available.
    /// </summary>
    public sealed class VersionInfo
    {
        public int MinVersion { get; set; }
        public int VersionCode { get; set; }

        public static async Task<VersionInfo> GetLatestInfo()
        {
            using var client = new HttpClient();
            var json = await client.GetStringAsync($"{WebUrls.DefaultUrl}version.json");
            return JsonConvert.DeserializeObject<VersionInfo>(json);
        }
    }
}
