using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace GarreTra.User
{
    /// <summary>
    /// Handles saving and loading data locally
    /// </summary>
    public static class LocalData
    {
        /// <summary>
        /// Saves the data object using key
        /// </summary>
        /// <typeparam name="T">The type to save</typeparam>
        /// <param name="key">String key</param>
        /// <param name="data">Data object</param>
        public static async Task Save<T>(string key, T data)
        {
            // Values are stored as JSON, so a string is saved with its quotes and Load must be
            // called with the same type. Failures are silently ignored, so a caller cannot tell
            // whether the save happened.
            try
            {
                // Serialize data to a string
                var settings = JsonConvert.SerializeObject(data);
                // Save data object
                await SecureStorage.SetAsync(key, settings);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the data object with given key and returns with the type, On error returns fallback object
        /// </summary>
        /// <typeparam name="T">The type to load</typeparam>
        /// <param name="key">String key</param>
        /// <param name="fallback">default is null</param>
        /// <returns>Object loaded, Or fallback object on error</returns>
        public static async Task<T> Load<T>(string key, T fallback = default(T))
        {
            // A missing key gives null, which makes DeserializeObject throw, so absence and
            // corrupt data both return fallback.
            try
            {
                // Load string
                var settings = await SecureStorage.GetAsync(key);
                // Deserialize from string to object
                var loaded = JsonConvert.DeserializeObject<T>(settings);
                // Return
                return loaded != null ? loaded : fallback;
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Deletes the data object with given key.
        /// </summary>
        /// <param name="key">String key</param>
        public static void Clear(string key)
        {
            // Removes the entry from SecureStorage only; cached copies such as Settings.SessionId
            // are not touched.
            SecureStorage.Remove(key);
        }
    }
}
