// Stand-in for the host application's settings: the values of settings.json in the data folder.
using System.IO;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
    }

    public class GlobalAppSettings : IDisposable
    {
        public const string DataDirKey = "DataDir";

        private readonly string dataDir;
        private readonly FileSystemWatcher _watcher;
        private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();

        public GlobalAppSettings(string dataDir)
        {
            this.dataDir = dataDir;
            _watcher = new FileSystemWatcher(Directory.CreateDirectory(dataDir).FullName, "settings.json");
            _watcher.Changed += OnSettingsFileChanged;
            _watcher.Created += OnSettingsFileChanged;
            _watcher.Renamed += OnSettingsFileChanged;
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>The settings as settings.json holds them now; the data folder is the one the host was started with.</summary>
        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            var path = Path.Combine(dataDir, "settings.json");
            var values = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
            values[DataDirKey] ??= dataDir;
            return new Snapshot(values);
        }

        /// <summary>Calls onChanged with each new snapshot until the returned subscription is disposed.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            lock (_subscribers)
                _subscribers.Add(onChanged);
            return new Subscription(() => { lock (_subscribers) _subscribers.Remove(onChanged); });
        }

        /// <summary>Calls the subscribers with the snapshot of the changed settings.json.</summary>
        private void OnSettingsFileChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                var snapshot = GetSnapshot();
                Action<IGlobalAppSettingsSnapshot>[] subscribers;
                lock (_subscribers)
                    subscribers = _subscribers.ToArray();
                foreach (var onChanged in subscribers)
                    onChanged(snapshot);
            }
            catch (Exception exception)
            {
                // A file still being written: its next change event brings it whole.
                ApplicationLog.WriteError(exception);
            }
        }

        public void Dispose() => _watcher.Dispose();

        private sealed class Snapshot(JObject values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) => values.TryGetValue(key, out var value) ? value.ToObject<T>() : default;
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }

    public static class GlobalAppSettingsExtensions
    {
        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) =>
            snapshot.Get<string>(GlobalAppSettings.DataDirKey);
    }
}

namespace ManicTime.Shared.Client
{
    public static class ClientSettings
    {
        public static class Constants
        {
            /// <summary>Whether documents' full paths are looked up in the jump lists.</summary>
            public const string SourceXMLKey = "SourceXML";
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>
    /// The day start shift moves the start of each day: day D runs from D + shift to D + 1 day + shift.
    /// </summary>
    public static class DayStartShiftAppSettingsExtensions
    {
        public const string DayStartShiftKey = "DayStartShift";

        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
            snapshot.Get<TimeSpan?>(DayStartShiftKey) ?? TimeSpan.Zero;

        /// <summary>The start, in UTC, of the shifted day that holds the local time.</summary>
        public static DateTime AsStartDate(DateTime localTime, TimeSpan dayStartShift) =>
            ((localTime - dayStartShift).Date + dayStartShift).ToUniversalTime();

        /// <summary>A local time of a shifted day as the time of the unshifted calendar day.</summary>
        public static DateTime GetShiftedTime(this DateTime localTime, TimeSpan dayStartShift) => localTime - dayStartShift;
    }

    public static class DateTimeHelper
    {
        public static DateTime FromUnshiftedDateTime(DateTime localTime) => localTime.ToUniversalTime();
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public static class WindowsDayStartShiftHelper
    {
        /// <summary>The start of a day given as yyyyMMdd, under the day start shift.</summary>
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            DateHandling.IntToDate(date) + dayStartShift;

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) =>
            DateHandling.IntToDate(date).AddDays(1) + dayStartShift;
    }
}
