using FTM.Shared;
using Google.Apis.Util.Store;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GoogleContacts
{
    /// <summary>
    /// Keeps every key in one settings string as a JSON dictionary, rewritten whole on each store
    /// or delete; ClearAsync drops all keys at once.
    /// </summary>
    internal class SafeRegDataStore : IDataStore
    {
        private JsonSerializerSettings _jsonSerializerSettings;

        public SafeRegDataStore()
        {
            // Type names are written into the JSON so values come back as their stored types and
            // GetAsync can cast them to T.
            _jsonSerializerSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.All
            };
        }

        public Task ClearAsync()
        {
            Settings.Default.SGglDt = string.Empty;
            Save();
            return Task.CompletedTask;
        }

        public Task DeleteAsync<T>(string key)
        {
            var sh = Settings.Default.SGglDt;
            // An empty setting means nothing is stored, so there is nothing to delete.
            if (!string.IsNullOrEmpty(sh))
            {
                var rootObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(sh,
                    _jsonSerializerSettings);
                var removed = rootObject.Remove(key);
                // The setting is rewritten only when the key existed.
                if (removed)
                {
                    sh = JsonConvert.SerializeObject(rootObject, _jsonSerializerSettings);
                    Settings.Default.SGglDt = sh;
                    Save();
                }
            }
            return Task.CompletedTask;
        }

        public Task<T> GetAsync<T>(string key)
        {
            var s = Settings.Default.SGglDt;
            if (!string.IsNullOrEmpty(s))
            {
                var rootObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(s,
                    _jsonSerializerSettings);
                if (rootObject.TryGetValue(key, out object value))
                {
                    // Throws InvalidCastException if the stored value is not a T.
                    return Task.FromResult((T)value);
                }
                else
                {
                    return Task.FromResult(default(T));
                }
            }
            // An empty setting and a missing key both give default(T).
            return Task.FromResult(default(T));
        }

        public Task StoreAsync<T>(string key, T value)
        {
            string json = Settings.Default.SGglDt;
            Dictionary<string, object> rootObject = null;
            if (!string.IsNullOrEmpty(json))
            {
                rootObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(json,
                    _jsonSerializerSettings);
            }
            else
            {
                rootObject = new Dictionary<string, object>();
            }
            // Replaces any earlier value under the same key.
            rootObject[key] = value;
            json = JsonConvert.SerializeObject(rootObject, _jsonSerializerSettings);
            Settings.Default.SGglDt = json;
            Save();
            return Task.CompletedTask;
        }

        private void Save()
        {
        }
    }
}
