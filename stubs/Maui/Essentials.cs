// Stand-in for the parts of MAUI Essentials the program names (Microsoft.Maui.Essentials throws
// on Linux): preferences kept in a JSON file, the version of the running program, and the
// feature exception. The preferences file is ROOMCONTROLLER_PREFERENCES when that variable is set.
using System.Reflection;
using System.Text.Json;

namespace Microsoft.Maui.Storage
{
    public interface IPreferences
    {
        bool ContainsKey(string key, string? sharedName = null);
        void Remove(string key, string? sharedName = null);
        void Clear(string? sharedName = null);
        void Set<T>(string key, T value, string? sharedName = null);
        T Get<T>(string key, T defaultValue, string? sharedName = null);
    }

    public static class Preferences
    {
        public static IPreferences Default { get; } = new JsonFilePreferences(
            Environment.GetEnvironmentVariable("ROOMCONTROLLER_PREFERENCES")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoomControllerUploader", "preferences.json"));
    }

    /// <summary>Preferences stored as one JSON object of strings, written after each change.</summary>
    public class JsonFilePreferences : IPreferences
    {
        private readonly string _path;
        private readonly object _lock = new();
        private Dictionary<string, string> _values;

        public JsonFilePreferences(string path)
        {
            _path = path;
            _values = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                : new();
        }

        /// <summary>
        /// Every sharedName argument is ignored, so all keys share this one file, whereas MAUI
        /// keeps the preferences of each sharedName apart from the default ones.
        /// </summary>
        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (_lock) return _values.ContainsKey(key);
        }

        public void Remove(string key, string? sharedName = null)
        {
            lock (_lock) { _values.Remove(key); Save(); }
        }

        public void Clear(string? sharedName = null)
        {
            lock (_lock) { _values.Clear(); Save(); }
        }

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            if (value is null) { Remove(key); return; }
            lock (_lock) { _values[key] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!; Save(); }
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (_lock)
            {
                if (!_values.TryGetValue(key, out var text))
                    return defaultValue;
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_values));
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public interface IVersionTracking
    {
        string CurrentVersion { get; }
    }

    public static class VersionTracking
    {
        public static IVersionTracking Default { get; } = new EntryAssemblyVersionTracking();

        private sealed class EntryAssemblyVersionTracking : IVersionTracking
        {
            public string CurrentVersion =>
                (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0)).ToString();
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException() { }
        public FeatureNotSupportedException(string? message) : base(message) { }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    /// <summary>The UI thread is the one that runs Microsoft.UI.Xaml.Application.Start. Before it runs (tests), the caller's thread stands for it.</summary>
    public static class MainThread
    {
        public static bool IsMainThread => Dispatching.Dispatcher.IsMainThread;

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask)
        {
            if (IsMainThread || !Dispatching.Dispatcher.IsRunning)
                return funcTask();
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Dispatching.Dispatcher.Main.Dispatch(async () =>
            {
                try { await funcTask(); done.SetResult(); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }
    }
}
