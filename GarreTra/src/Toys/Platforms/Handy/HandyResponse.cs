/*
 * Holds the JSON reply to a device command; Json.NET fills the readonly fields through their
 * JsonProperty names.
 */
using Newtonsoft.Json;

namespace GarreTra.Toys.Platforms.Handy
{
    [JsonObject]
    public sealed class HandyResponse
    {
        [JsonConstructor]
        public HandyResponse() { }

        [JsonProperty("cmd")] public readonly string command;

        [JsonProperty("error")] public readonly string error;

        [JsonProperty("setOffset")] public readonly int setOffset;

        [JsonProperty("adjustment")] public readonly int adjustment;

        [JsonProperty("serverTime")] public readonly long serverTime;

        [JsonProperty("serverTimeDelta")] public readonly long serverTimeDelta;

        [JsonProperty("version")] public readonly string userVersion;

        [JsonProperty("latest")] public readonly string latestVersion;

        [JsonProperty("mode")] public readonly DeviceWorkMode mode;

        [JsonProperty("position")] public readonly float position;

        [JsonProperty("stoke")] public readonly float stoke;

        [JsonProperty("speed")] public readonly float speed;

        [JsonProperty("playing")] public readonly bool playing;

        /// <summary>
        /// Field initializers run in the constructor before Json.NET sets values, so success and
        /// connected read true when the reply leaves them out; the other fields keep their type
        /// defaults.
        /// </summary>
        [JsonProperty("success")] public readonly bool success = true;

        [JsonProperty("connected")] public readonly bool connected = true;
    }
}
