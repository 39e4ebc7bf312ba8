// Stand-in for the Plugin.Settings package (not served here): a key-value store kept in one file in the app's private folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    /// <summary>
    /// Only int, string, bool and double values are offered here, unlike the real Plugin.Settings
    /// interface, which also has other value types (long, decimal, DateTime, Guid and more),
    /// Remove, Clear and Contains.
    /// </summary>
    public interface ISettings
    {
        int GetValueOrDefault(string key, int defaultValue);
        string GetValueOrDefault(string key, string defaultValue);
        bool GetValueOrDefault(string key, bool defaultValue);
        double GetValueOrDefault(string key, double defaultValue);
        bool AddOrUpdateValue(string key, int value);
        bool AddOrUpdateValue(string key, string value);
        bool AddOrUpdateValue(string key, bool value);
        bool AddOrUpdateValue(string key, double value);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    class FileSettings : ISettings
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly object gate = new object();

        // The app's private folder (Personal on Android) is HOME; on .NET here Personal is ~/Documents, so UserProfile.
        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), "settings.txt");

        static Dictionary<string, string> Load(string file) => File.Exists(file)
            ? File.ReadAllLines(file).Select(l => l.Split('=')).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]))
            : new Dictionary<string, string>();

        string Get(string key)
        {
            lock (gate)
                return Load(FilePath).TryGetValue(key, out var v) ? v : null;
        }

        bool Set(string key, string value)
        {
            lock (gate)
            {
                var file = FilePath;
                var all = Load(file);
                if (value == null) all.Remove(key); else all[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllLines(file, all.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
                return true;
            }
        }

        public int GetValueOrDefault(string key, int defaultValue) => Get(key) is string v ? int.Parse(v, Inv) : defaultValue;
        public string GetValueOrDefault(string key, string defaultValue) => Get(key) ?? defaultValue;
        public bool GetValueOrDefault(string key, bool defaultValue) => Get(key) is string v ? bool.Parse(v) : defaultValue;
        public double GetValueOrDefault(string key, double defaultValue) => Get(key) is string v ? double.Parse(v, Inv) : defaultValue;
        public bool AddOrUpdateValue(string key, int value) => Set(key, value.ToString(Inv));
        public bool AddOrUpdateValue(string key, string value) => Set(key, value);
        public bool AddOrUpdateValue(string key, bool value) => Set(key, value.ToString());
        public bool AddOrUpdateValue(string key, double value) => Set(key, value.ToString("R", Inv));
    }
}
