using Newtonsoft.Json;

namespace GarreTra.User
{
    /// <summary>
    /// Fields map from the login endpoint's JSON by the names in JsonProperty; missing numbers stay
    /// 0.
    /// </summary>
    [global::System.Serializable]
    public sealed class ApiLoginResponse
    {
        /// <summary>
        /// Json property code.
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; set; }

        /// <summary>
        /// Json property status.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Json property userName.
        /// </summary>
        [JsonProperty("userName")]
        public string Username { get; set; }

        /// <summary>
        /// Json property session ID.
        /// </summary>
        [JsonProperty("sessionID")]
        public string SessionID { get; set; }

        /// <summary>
        /// Json property user status.
        /// </summary>
        [JsonProperty("userStatus")]
        public int UserStatus { get; set; }

        /// <summary>
        /// Json property access.
        /// </summary>
        [JsonProperty("access")]
        public int Access { get; set; }

        /// <summary>
        /// Json property Crypto static key.
        /// </summary>
        [JsonProperty("funscriptCryptoKey")]
        public string CryptoKey { get; set; }

        /// <summary>
        /// Json property SLR's session Id.
        /// </summary>
        [JsonProperty("slrSessionId")]
        public string SlrSessionId { get; set; }
    }
}
