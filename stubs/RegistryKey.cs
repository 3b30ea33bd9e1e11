// Stand-in for the Windows registry on non-Windows builds: each key is a JSON file under
// $STUB_REGISTRY_DIR (default ~/.stub-registry), at <hive>/<key path>.json. A JSON string
// reads back as a string and a JSON integer as an int (DWORD).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Microsoft.Win32
{
    public enum RegistryHive { ClassesRoot, CurrentUser, LocalMachine, Users, CurrentConfig }

    public enum RegistryView { Default, Registry64, Registry32 }

    public sealed class RegistryKey : IDisposable
    {
        private readonly string _path;
        private readonly Dictionary<string, JsonElement> _values;

        private RegistryKey(string path, Dictionary<string, JsonElement> values)
        {
            _path = path;
            _values = values;
        }

        /// <summary>
        /// The view argument is ignored here. On Windows it selects the 64-bit or 32-bit registry.
        /// </summary>
        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            var root = Environment.GetEnvironmentVariable("STUB_REGISTRY_DIR") ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".stub-registry");
            return new RegistryKey(Path.Combine(root, hKey.ToString()), new Dictionary<string, JsonElement>());
        }

        /// <summary>
        /// The writable flag is ignored. SetValue succeeds on a key opened read-only, unlike
        /// Windows, which throws UnauthorizedAccessException.
        /// </summary>
        public RegistryKey? OpenSubKey(string name, bool writable)
        {
            var file = Path.Combine(_path, name.Replace('\\', Path.DirectorySeparatorChar)) + ".json";
            if (!File.Exists(file))
            {
                return null;
            }
            var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file));
            return new RegistryKey(file, values ?? new Dictionary<string, JsonElement>());
        }

        public object? GetValue(string name) => GetValue(name, null);

        public object? GetValue(string name, object? defaultValue)
        {
            if (!_values.TryGetValue(name, out var value))
            {
                return defaultValue;
            }
            return value.ValueKind == JsonValueKind.Number ? value.GetInt32() : value.GetString();
        }

        public void SetValue(string name, object value)
        {
            _values[name] = JsonSerializer.SerializeToElement(value);
            File.WriteAllText(_path, JsonSerializer.Serialize(_values));
        }

        public void Dispose()
        {
        }
    }
}
