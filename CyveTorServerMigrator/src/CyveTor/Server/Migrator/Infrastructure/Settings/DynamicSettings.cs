using System;
using Newtonsoft.Json.Linq;

namespace CyveTor.Server.Migrator.Infrastructure.Settings
{
    public class DynamicSettings
    {
        private readonly JObject _settings;
        private readonly string _path;
        private readonly Action<string> _log;

        /// <summary>
        /// json must be a JSON object, or JObject.Parse throws.
        /// </summary>
        public DynamicSettings(string json, Action<string> log)
            : this(JObject.Parse(json), null, log)
        {
        }

        private DynamicSettings(JObject settings, string path, Action<string> log)
        {
            _settings = settings;
            _path = path;
            _log = log;
        }

        public T Get<T>(string key)
        {
            // The path is used only in messages, e.g. section "target" with key "connection" gives
            // "target.connection".
            var path = _path == null ? key : $"{_path}.{key}";
            // Keys match regardless of case.
            var value = _settings.GetValue(key, StringComparison.OrdinalIgnoreCase);

            // A missing key and a JSON null both log and return default, which is null for a
            // section.
            if (value == null || value.Type == JTokenType.Null)
            {
                _log?.Invoke($"Setting '{path}' not found.");
                return default(T);
            }

            if (typeof(T) == typeof(DynamicSettings))
            {
                // A section must be a JSON object; a child section keeps the log and extends the
                // path.
                if (!(value is JObject section))
                {
                    throw new InvalidOperationException($"Setting '{path}' is not a section.");
                }

                return (T)(object)new DynamicSettings(section, path, _log);
            }

            return value.ToObject<T>();
        }
    }
}
