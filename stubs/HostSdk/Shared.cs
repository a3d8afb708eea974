// Stand-in for the host application's shared helpers: caches, clock, logging, colours, dates.
using System.Globalization;
using System.IO;

namespace Finkit.ManicTime.Shared
{
    /// <summary>Keeps the most recently set values: at most maximumElements of them, each for timeToLive.</summary>
    public class LruCache<TKey, TValue>(int? maximumElements, TimeSpan timeToLive)
    {
        private readonly LinkedList<(TKey Key, TValue Value, DateTime AddedUtc)> _order = new();
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime AddedUtc)>> _nodes = new();

        public TValue this[TKey key]
        {
            set
            {
                lock (_order)
                {
                    if (_nodes.Remove(key, out var existing))
                        _order.Remove(existing);
                    _nodes[key] = _order.AddFirst((key, value, DateTime.UtcNow));
                    while (maximumElements != null && _order.Count > maximumElements)
                    {
                        _nodes.Remove(_order.Last!.Value.Key);
                        _order.RemoveLast();
                    }
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key == null)
                return default;
            lock (_order)
            {
                if (!_nodes.TryGetValue(key, out var node))
                    return default;
                _order.Remove(node);
                if (DateTime.UtcNow - node.Value.AddedUtc > timeToLive)
                {
                    _nodes.Remove(key);
                    return default;
                }
                _order.AddFirst(node);
                return node.Value.Value;
            }
        }
    }

    /// <summary>Translation keys of the host's messages.</summary>
    public static class Msg
    {
        public const string ExchangeCalendar = "ExchangeCalendar";
        public const string ConnectExchangeCalendar = "ConnectExchangeCalendar";
        public const string ExchangeCalendarPleaseReAuthenticate = "ExchangeCalendarPleaseReAuthenticate";
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public class Clock
    {
        public static Clock System { get; } = new();

        public DateTime DateTimeToday() => DateTime.Today;
    }

    public static class ClockTimeExtensions
    {
        /// <summary>A time given in UTC as the local clock shows it; other times stay as they are.</summary>
        public static DateTime ToClockLocalTime(this DateTime time) =>
            time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>The host's log: written to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Write("ERROR", exception.ToString());

        public static void WriteError(string message) => Write("ERROR", message);

        public static void WriteError(string message, Exception exception) => Write("ERROR", message + " " + exception);

        public static void WriteInfo(string message, params object[] args) =>
            Write("INFO", args.Length == 0 ? message : string.Format(message, args));

        private static void Write(string level, string message) => Console.Error.WriteLine($"{level}: {message}");
    }
}

namespace Finkit.ManicTime.Shared.Diagnostics
{
    public static class FileLog
    {
        public static void Log(string message) => Console.Error.WriteLine("LOG: " + message);
    }

    public static class DiagnosticsEnvironment
    {
        public static string OnCreateExceptionLogEntry(Exception exception) => exception.ToString();
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UriParserHelper
    {
        public static Uri TryParse(string text) =>
            Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    public static class StringHelper
    {
        public static bool IsAnyOfIgnoringCase(this string text, params string[] candidates) =>
            candidates.Any(c => string.Equals(text, c, StringComparison.OrdinalIgnoreCase));
    }

    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action, int attempts = 3)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < attempts)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    /// <summary>Colours as the host keeps them: 0xRRGGBB, or 0xAARRGGBB where an alpha is given.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#RRGGBB" (or "#AARRGGBB") as an ARGB value, opaque where no alpha is given.</summary>
        public static int ToArgb(this string color)
        {
            var hex = color.TrimStart('#');
            var value = int.Parse(hex, NumberStyles.HexNumber);
            return hex.Length <= 6 ? unchecked((int)0xFF000000) | value : value;
        }

        public static int ToRgb(this string color) => color.ToArgb() & 0xFFFFFF;
    }

    /// <summary>Dates as day numbers (days since 0001-01-01), so that the next day is the next number.</summary>
    public static class DateHandling
    {
        public static int DateToInt(DateTime date) => (int)(date.Date.Ticks / TimeSpan.TicksPerDay);

        public static DateTime IntToDate(int date) => new(date * TimeSpan.TicksPerDay);
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class TimeSpanHelper
    {
        public static TimeSpan Minutes(this int minutes) => TimeSpan.FromMinutes(minutes);
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : description;
    }
}
