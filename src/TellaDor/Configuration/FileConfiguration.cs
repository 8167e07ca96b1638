/*
 * Reads string values from one JSON object once, at construction. Each settings asset is loaded on
 * its first request and then cached by type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace TellaDor.Configuration
{
    public interface IConfiguration
    {
        string GetValue(string key);
        T GetSetting<T>() where T : ScriptableObject;
    }

    // Values from Resources/Configuration.json; each setting from Resources/Settings/<type name>.json, read once.
    public class FileConfiguration : IConfiguration
    {
        /// <summary>
        /// Runs at construction: when Configuration.json is absent, Resources.Load gives null and
        /// the constructor throws NullReferenceException.
        /// </summary>
        private readonly Dictionary<string, string> _values = JsonConvert.DeserializeObject<Dictionary<string, string>>(Resources.Load<TextAsset>("Configuration").text);
        private readonly Dictionary<Type, object> _settings = new();

        public string GetValue(string key)
        {
            // An unknown key throws KeyNotFoundException.
            return _values[key];
        }

        public T GetSetting<T>() where T : ScriptableObject
        {
            if (!_settings.TryGetValue(typeof(T), out var setting))
            {
                // A missing file gives null, which is cached too, so later calls return null
                // without trying to load again.
                setting = Resources.Load<T>("Settings/" + typeof(T).Name);
                _settings[typeof(T)] = setting;
            }

            return (T)setting;
        }
    }
}
