/*
 * Keeps every data-store entry in a single JSON string held in the application setting SGglDt.
 * Each call deserializes the whole dictionary, changes it and writes it back, saving the settings
 * after each change. TypeNameHandling.All writes type names into the JSON, so stored values come
 * back as their original types and GetAsync can cast them to T.
 */
using Google.Apis.Util.Store;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using FTM.Shared;

namespace GoogleContacts
{
    /// <summary>
    /// Data store that keeps its values in the application settings.
    /// </summary>
    internal class SafeRegDataStore : IDataStore
    {
        private JsonSerializerSettings _jsonSerializerSettings = null;

        public SafeRegDataStore()
        {
            _jsonSerializerSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.All
            };
        }

        public Task ClearAsync()
        {
            // Emptying the string drops every key at once, and the other methods then treat the
            // store as empty.
            Settings.Default.SGglDt = string.Empty;
            Save();
            return Task.CompletedTask;
        }

        public Task DeleteAsync<T>(string key)
        {
            var file = Settings.Default.SGglDt;
            if (!String.IsNullOrEmpty(file))
            {
                var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(file, _jsonSerializerSettings);
                var result = dict.Remove(key);
                // The settings are rewritten and saved only when the key existed.
                if (result)
                {
                    Settings.Default.SGglDt = JsonConvert.SerializeObject(dict, _jsonSerializerSettings);
                    Save();
                }
            }

            return Task.CompletedTask;
        }

        public Task<T> GetAsync<T>(string key)
        {
            var file = Settings.Default.SGglDt;
            if (!String.IsNullOrEmpty(file))
            {
                var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(file, _jsonSerializerSettings);
                // The cast works because the embedded type names restore the stored type; a
                // missing key or an empty store gives default(T).
                if (dict.TryGetValue(key, out object value))
                    return Task.FromResult((T)value);
                return Task.FromResult(default(T));
            }

            return Task.FromResult(default(T));
        }

        public Task StoreAsync<T>(string key, T value)
        {
            var file = Settings.Default.SGglDt;
            Dictionary<string, object> dict = null;
            if (!String.IsNullOrEmpty(file))
            {
                dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(file, _jsonSerializerSettings);
            }
            else
            {
                dict = new Dictionary<string, object>();
            }
            // An existing key is overwritten rather than duplicated.
            dict[key] = value;
            Settings.Default.SGglDt = JsonConvert.SerializeObject(dict, _jsonSerializerSettings);
            Save();

            return Task.CompletedTask;
        }

        #region SaveSettings
        private void Save()
        {
            try
            {
                // If this throws, the new value still stays in Settings.Default for the rest of
                // the run even though it was not written out.
                Settings.Default.Save();
            }
            catch (Exception)
            {
                /* On Linux and Wine this raise exception cos it cannot do 
                 * write permision check.
                 */
            }
        }
        #endregion
    }
}
